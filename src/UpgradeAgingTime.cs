/*
 * Slows the player and every living monster while the player holds the Aging upgrade, by attaching
 * a shared time-scale entry to each character's chronometer. FrameUpdate runs every frame: it
 * checks holding, sets Owner, and reapplies the current scale to all targets when the scale has
 * changed or half a real second has passed. Tick, called once a second, advances the counter that
 * the scale is computed from. Release resets the characters recorded in _slowed and clears the
 * counter; it runs on unequip or when the player object changes. Holds is also used by the damage
 * and BoneShield prefixes.
 */
using System;
using System.Collections.Generic;
using Characters;
using Characters.Gear.Upgrades;
using Characters.Player;
using UnityEngine;

namespace ZalmeZo
{
    /// <summary>
    /// 衰老的时间流速：持有期间 玩家与所有敌人的时间流速每秒 -1%，最多 -50%；
    /// 到 50 秒（-50%）后下一秒归零重新累计。卸下时把动过的角色全部恢复原速。
    /// FrameUpdate 每帧判定持有并按真实时间每 0.5 秒把当前倍率挂到角色的 chronometer.master 上
    /// （时长 1 秒，持续刷新；新刷出的敌人下一次扫描就带上）；Tick 每秒累计一次。
    /// </summary>
    internal static class UpgradeAgingTime
    {
        internal const int MaxSeconds = 50;
        internal const float SlowPerSecond = 0.01f;
        private const float ScanInterval = 0.5f;
        /// <summary>
        /// Each entry lasts one second and is renewed every 0.5 s, so a character missed by later
        /// scans is no longer renewed and its entry runs out within a second.
        /// </summary>
        private const float Hold = 1f;

        /// <summary>所有衰老减速共用一个 key。</summary>
        private static readonly object _timeKey = new object();
        /// <summary>
        /// Characters touched by the last scan; Release resets exactly these to scale 1.
        /// </summary>
        private static readonly List<Character> _slowed = new List<Character>();
        private static int _sec;
        /// <summary>
        /// The scale last written. Comparing against it lets a new scale be applied at once instead
        /// of waiting for the next scan.
        /// </summary>
        private static float _applied = 1f;
        private static float _nextScan;
        private static int _err;

        /// <summary>持有衰老的玩家（没持有时为 null）。</summary>
        internal static Character Owner { get; private set; }

        /// <summary>当前倍率：1 - 秒数 × 1%。</summary>
        internal static float Scale => 1f - _sec * SlowPerSecond;

        internal static void FrameUpdate()
        {
            try
            {
                Character p = Patch_ManeOfBeastKing._player;
                // Release runs only when something is still applied, so frames without the upgrade
                // do no work.
                if (!Holds(p, "Aging"))
                {
                    if (Owner != null || _slowed.Count > 0) Release();
                    return;
                }
                // A different player object first drops the old entries and the counter, so
                // slowing never carries over from one player object to the next.
                if (!ReferenceEquals(Owner, p))
                {
                    Release();
                    Owner = p;
                    D.Line("[AGING] 持有衰老 → 时间流速每秒 -1%（最多 -50%），造成/受到伤害 +" + UpgradeAgingMod.DamageText);
                }
                float s = Scale;
                float now = Time.unscaledTime;
                // Example: at _sec 10 the scale is 0.9. If 0.9 was last applied and less than 0.5
                // s has passed, the frame returns here.
                if (s == _applied && now < _nextScan) return;
                _nextScan = now + ScanInterval;
                _applied = s;
                // The list is rebuilt from this scan, so dead or removed monsters drop out of it.
                _slowed.Clear();
                Slow(p, s);
                // FindObjectsOfType scans the whole scene, which is why this block runs only every
                // 0.5 s or on a scale change.
                Character[] all = UnityEngine.Object.FindObjectsOfType<Character>();
                for (int i = 0; i < all.Length; i++)
                {
                    Character ch = all[i];
                    if (ch == null || !MonsterHealthMod.IsMonster(ch) || ch.health == null || ch.health.dead) continue;
                    Slow(ch, s);
                }
            }
            catch (Exception e) { if (_err++ < 3) D.Err("[AGING] FrameUpdate 异常：" + e.Message); }
        }

        /// <summary>每秒：持有时秒数 +1，到 50 后下一秒归零。</summary>
        internal static void Tick()
        {
            if (Owner == null) return;
            // Example: counts 1 to 50 bring the scale down to 0.5, and the next call resets it to
            // 0 (scale 1.0), so one cycle lasts 51 seconds.
            if (_sec >= MaxSeconds)
            {
                _sec = 0;
                D.Line("[AGING] 时间流速到顶 -50% → 归零重新累计");
            }
            else _sec++;
        }

        private static void Slow(Character c, float scale)
        {
            c.chronometer.master.AttachTimeScale(_timeKey, scale, Hold);
            _slowed.Add(c);
        }

        /// <summary>把动过的角色恢复原速，秒数清零。</summary>
        private static void Release()
        {
            for (int i = 0; i < _slowed.Count; i++)
            {
                // Scale 1 with duration 0 under the same key overrides the slow entry. Each call
                // is guarded so that one destroyed character does not stop the rest.
                try { if (_slowed[i] != null) _slowed[i].chronometer.master.AttachTimeScale(_timeKey, 1f, 0f); }
                catch { }
            }
            if (Owner != null) D.Line("[AGING] 卸下衰老 → 时间流速与伤害倍率恢复");
            _slowed.Clear();
            Owner = null;
            _sec = 0;
            _applied = 1f;
            // Zero makes the next holding frame scan at once.
            _nextScan = 0f;
        }

        /// <summary>玩家身上有名字含 name 的改造（骨盾也用它）。</summary>
        internal static bool Holds(Character c, string name)
        {
            if (c == null || c.playerComponents == null || c.playerComponents.inventory == null) return false;
            UpgradeInventory inv = c.playerComponents.inventory.upgrade;
            if (inv == null) return false;
            for (int i = 0; i < inv.upgrades.Count; i++)
            {
                UpgradeObject u = inv.upgrades[i];
                if (u != null && !string.IsNullOrEmpty(u.name) && u.name.IndexOf(name, StringComparison.Ordinal) >= 0) return true;
            }
            return false;
        }
    }
}
