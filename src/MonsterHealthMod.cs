/*
 * Scales the maximum health of monsters by a configured factor of 1 to 3, keeping each one's
 * current health at the same share. FrameUpdate runs every frame but scans the scene at most twice
 * per second of real time. Each scan records every new monster's first-seen maximum in _seen and
 * rescales it from that base whenever its applied factor differs from the setting. SetGearIndex
 * saves a new factor and forces a scan at once; ForceDetach restores the recorded bases and
 * forgets every monster.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Characters;
using UnityEngine;

namespace ZalmeZo
{
    /// <summary>
    /// 怪物血量倍率（cfg「难度 / MonsterHealthScale」，暂停菜单 → 设置 →「怪物血量」）：
    /// 怪物的生命上限 ×1 / ×2 / ×3，当前血量按比例跟着变；玩家、召唤物、训练假人、陷阱不动。
    /// 场上已有的怪物也立即改（调高调低都行），每只怪只按自己的原始上限换算一次。
    /// 总开关关着时只存设置；关掉总开关时换算过的怪物回到各自的原始上限。
    /// </summary>
    internal static class MonsterHealthMod
    {
        internal static ConfigEntry<int> Scale;

        /// <summary>
        /// Each monster's own maximum health when first seen, and the scale it carries now.
        /// </summary>
        private sealed class Entry
        {
            internal Character Monster;
            internal double BaseMax;
            internal int Applied;
        }

        /// <summary>
        /// Keyed by Unity instance ID. An entry stays after its monster dies and is removed only by
        /// Cleanup, once the monster object is destroyed.
        /// </summary>
        private static readonly Dictionary<int, Entry> _seen = new Dictionary<int, Entry>();
        private static float _nextScan;
        private static int _log;

        /// <summary>当前档位 0..2（= 倍率 - 1）。</summary>
        internal static int GearIndex { get { return Current() - 1; } }

        /// <summary>设置行回调：写入配置并保存，总开关开着时立刻换算场上的怪物。</summary>
        internal static void SetGearIndex(int index)
        {
            try
            {
                // Stores the factor as index + 1 and saves the config file at once.
                if (Scale != null) { Scale.Value = index + 1; Scale.ConfigFile.Save(); }
                D.Line("[HPX] 怪物血量 → " + (Current() == 1 ? "原版" : "×" + Current()) + (ModToggle.On ? "（立即生效）" : "（总开关打开后生效）"));
                if (!ModToggle.On) return;
                // Zeroing the timer makes the FrameUpdate below scan now instead of waiting out
                // the interval.
                _nextScan = 0f;
                FrameUpdate();
            }
            catch (Exception e) { if (_log++ < 3) D.Err("[HPX] 切换失败：" + e.Message); }
        }

        /// <summary>每帧调用；按真实时间每 0.5 秒扫一次场上的怪物。</summary>
        internal static void FrameUpdate()
        {
            try
            {
                float now = Time.unscaledTime;
                // Unscaled time keeps the scan on schedule when the game's time scale is lowered
                // or paused.
                if (now < _nextScan) return;
                _nextScan = now + 0.5f;
                int scale = Current();
                // With the scale at 1 and nothing scaled yet, there is nothing to do.
                if (scale == 1 && _seen.Count == 0) return;
                Character[] all = UnityEngine.Object.FindObjectsOfType<Character>();
                for (int i = 0; i < all.Length; i++)
                {
                    Character ch = all[i];
                    if (ch == null || !IsMonster(ch)) continue;
                    CharacterHealth hp = ch.health;
                    if (hp == null || hp.dead) continue;
                    Entry e;
                    if (!_seen.TryGetValue(ch.GetInstanceID(), out e))
                    {
                        // Whatever the maximum is at first sight becomes the base, marked as
                        // factor 1.
                        e = new Entry { Monster = ch, BaseMax = hp.maximumHealth, Applied = 1 };
                        _seen[ch.GetInstanceID()] = e;
                    }
                    if (e.Applied == scale) continue;
                    // Always computed from the base, so changes never compound: base 100 at ×2
                    // becomes 200, and a switch to ×3 gives 300, not 600.
                    SetMax(hp, e.BaseMax * scale);
                    e.Applied = scale;
                }
                // Pruned only past 256 entries, and then only entries whose monster object no
                // longer exists.
                if (_seen.Count > 256) Cleanup();
            }
            catch (Exception e) { if (_log++ < 3) D.Err("[HPX] 扫描异常：" + e.Message); }
        }

        /// <summary>总开关关：换算过的活着的怪物回到原始上限；再打开时重新按倍率换算。</summary>
        internal static void ForceDetach()
        {
            try
            {
                foreach (Entry e in _seen.Values)
                {
                    CharacterHealth hp = e.Monster != null ? e.Monster.health : null;
                    if (hp != null && !hp.dead && e.Applied != 1) SetMax(hp, e.BaseMax);
                }
                // Clearing means a later enable records fresh bases from the restored maxima.
                _seen.Clear();
            }
            catch (Exception e) { if (_log++ < 3) D.Err("[HPX] 还原异常：" + e.Message); }
        }

        private static void SetMax(CharacterHealth hp, double newMax)
        {
            double oldMax = hp.maximumHealth;
            // The current health keeps its share: 50 of 100 becomes 100 of 200.
            double cur = oldMax > 0 ? hp.currentHealth * newMax / oldMax : newMax;
            hp.SetMaximumHealth(newMax);
            hp.SetCurrentHealth(cur);
        }

        private static int Current()
        {
            // AcceptableValueRange keeps the value within 1..3.
            return Scale != null ? Scale.Value : 1;
        }

        // Same filter as the Imp essence: no player, player minions, traps or summons; also no
        // training dummies.
        internal static bool IsMonster(Character ch)
        {
            Character.Type t = ch.type;
            return t != Character.Type.Player && t != Character.Type.PlayerMinion && t != Character.Type.Trap
                && t != Character.Type.Summoned && t != Character.Type.Dummy;
        }

        private static void Cleanup()
        {
            var dead = new List<int>();
            foreach (KeyValuePair<int, Entry> kv in _seen)
                if (kv.Value.Monster == null) dead.Add(kv.Key);
            for (int i = 0; i < dead.Count; i++) _seen.Remove(dead[i]);
        }
    }
}
