using System;
using System.Collections.Generic;
using Characters;
using Characters.Abilities;
using Characters.Abilities.Items;
using Characters.Gear.Items;
using UnityEngine;

namespace ZalmeZo
{
    /// <summary>
    /// 灭绝硬币：
    ///   · A 态：对敌人造成的伤害 ×1.4，多件相乘（2 件 1.96）；经玩家 onGiveDamage 回调，普攻/技能/道具/持续伤害全部生效。
    ///   · B 态：技能冷却速度 +130%（PercentPoint 挂 stat）；B 态减伤由游戏自己的 _statOnB 提供。
    ///   · 每次技能起手（Patch_Coin_SkillStart）交替一次：由本类驱动每件硬币的 OmenManaCycle.Instance.Refresh，
    ///     原版的 Refresh 平时被 Patch_Coin_Refresh 拦下（AllowRefresh 只在驱动期间为 true）。
    /// </summary>
    internal static class CoinOfExtinctionMod
    {
        private const string Prefab = "CoinOfExtinction";
        internal const double DamagePerCoin = 1.4;
        internal const double CooldownSpeedB = 1.3;   // +130%

        private static Character _owner;      // 已挂 onGiveDamage 回调的玩家
        private static bool _isB;             // 本模组的 A/B 态
        private static bool _driving;         // 正在驱动 Refresh
        private static int _flipFrame = -1;   // 两个起手挂点同一帧只翻一次
        private static Stat.Values _cdBuff;   // B 态冷却速度
        private static Character _cdOn;       // 冷却速度挂在谁身上
        /// <summary>
        /// The cycle instances this class has turned to B. A cycle not in the set is in A, as a
        /// freshly attached one is.
        /// </summary>
        private static readonly HashSet<OmenManaCycle.Instance> _inB = new HashSet<OmenManaCycle.Instance>();
        private static readonly List<Item> _held = new List<Item>();
        private static int _flips;
        private static int _warned;

        internal static bool HoldsCoin { get; set; }

        internal static bool AllowRefresh => _driving;

        internal static bool DiagOn => GearMod.Diag != null && GearMod.Diag.Value;

        internal static void Init(Item item)
        {
            try
            {
                D.Line("[COIN] 已装备灭绝硬币 → A 态伤害 ×" + DamagePerCoin + "/件（相乘）；B 态技能冷却速度 +" + (CooldownSpeedB * 100).ToString("0") + "%；每次技能起手交替");
                var p = Patch_ManeOfBeastKing._player;
                if (p != null) Bind(p);
            }
            catch (Exception e) { D.Err("CoinOfExtinctionMod.Init 异常: " + e.Message); }
        }

        internal static void Tick()
        {
            try
            {
                var p = Patch_ManeOfBeastKing._player;
                Bind(p);
                if (p == null) return;
                if (!HoldsCoin)
                {
                    if (_isB || _cdOn != null) { ResetToA(); D.Line("[COIN] 未持有灭绝硬币 → 回到 A 态，冷却加成已摘除"); }
                    return;
                }
                SyncCycles(p);
                SyncCooldown(p);
            }
            catch (Exception e) { GearMod.TickError(Prefab, e); }
        }

        internal static void OnSkillStart(Character owner)
        {
            try
            {
                if (!HoldsCoin || owner == null) return;
                // Both skill-start hooks fire for the same start; the second one in the frame is
                // ignored.
                if (Time.frameCount == _flipFrame) return;
                _flipFrame = Time.frameCount;
                Bind(owner);
                _isB = !_isB;
                SyncCycles(owner);
                SyncCooldown(owner);
                _flips++;
                if (_flips <= 5 || DiagOn) D.Line("[COIN] 技能起手 → " + Describe(owner));
            }
            catch (Exception e) { if (_warned++ < 3) D.Warn("[COIN] OnSkillStart 异常: " + e.Message); }
        }

        internal static string Describe(Character c)
        {
            if (!HoldsCoin) return "未持有灭绝硬币";
            int n = Count();
            string s = "硬币 " + n + " 件 · ";
            s += _isB ? "B 态（技能冷却速度 +" + (CooldownSpeedB * 100).ToString("0") + "%）"
                      : "A 态（伤害 ×" + Math.Pow(DamagePerCoin, n).ToString("0.###") + "）";
            if (c != null && c.stat != null) s += " | 冷却速度 " + c.stat.GetFinal(Stat.Kind.SkillCooldownSpeed).ToString("0.##");
            return s;
        }

        private static int Count()
        {
            // Holding the coin with no ledger entry still counts as one.
            int n = GearBuffLedger.CountOf(Prefab);
            return n < 1 ? 1 : n;
        }

        /// <summary>
        /// Moves the damage handler to the player; a new player instance starts in A, like the
        /// game's own cycle.
        /// </summary>
        private static void Bind(Character p)
        {
            if (ReferenceEquals(p, _owner)) return;
            ResetToA();
            if (_owner != null) { try { _owner.onGiveDamage.Remove(OnGiveDamage); } catch { } }
            _owner = null;
            if (p == null) return;
            p.onGiveDamage.Add(0, OnGiveDamage);
            _owner = p;
        }

        /// <summary>
        /// Turns every held coin's cycle to the current state through its own Refresh, and drops
        /// cycles that are no longer attached.
        /// </summary>
        private static void SyncCycles(Character p)
        {
            GearMod.FindAllHeldPrefabs(Prefab, _held);
            var live = new List<OmenManaCycle.Instance>();
            for (int i = 0; i < _held.Count; i++)
            {
                AbilityComponent[] comps = _held[i].GetComponentsInChildren<AbilityComponent>(true);
                for (int k = 0; k < comps.Length; k++)
                {
                    var cycle = comps[k] != null ? comps[k].ability as OmenManaCycle : null;
                    if (cycle == null || p.ability == null) continue;
                    var inst = p.ability.GetInstance(cycle) as OmenManaCycle.Instance;
                    if (inst != null) live.Add(inst);
                }
            }
            _inB.RemoveWhere(x => !live.Contains(x));
            for (int i = 0; i < live.Count; i++)
            {
                if (_inB.Contains(live[i]) == _isB) continue;
                Drive(live[i]);
                if (_isB) _inB.Add(live[i]); else _inB.Remove(live[i]);
            }
        }

        private static void Drive(OmenManaCycle.Instance inst)
        {
            _driving = true;
            try { inst.Refresh(); }
            finally { _driving = false; }
        }

        private static void SyncCooldown(Character p)
        {
            bool want = _isB && HoldsCoin;
            if (want == (_cdOn != null)) return;
            if (want)
            {
                if (_cdBuff == null)
                    _cdBuff = new Stat.Values(new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.SkillCooldownSpeed, CooldownSpeedB));
                p.stat.AttachValues(_cdBuff);
                _cdOn = p;
            }
            else DetachCooldown();
        }

        private static void DetachCooldown()
        {
            if (_cdOn != null && _cdBuff != null)
            {
                try { if (_cdOn.stat != null) _cdOn.stat.DetachValues(_cdBuff); } catch { }
            }
            _cdOn = null;
        }

        /// <summary>
        /// Back to A: the cooldown bonus comes off and every cycle turned to B is turned back.
        /// </summary>
        private static void ResetToA()
        {
            _isB = false;
            DetachCooldown();
            foreach (var inst in _inB)
            {
                try { if (inst.attached) Drive(inst); } catch { }
            }
            _inB.Clear();
        }

        private static bool OnGiveDamage(ITarget target, ref Damage damage)
        {
            try
            {
                if (!HoldsCoin || _isB) return false;
                Character victim = target != null ? target.character : null;
                if (victim == null || victim.type == Character.Type.Player || victim.type == Character.Type.PlayerMinion) return false;
                // Multiplies into the existing multiplier: 1.4 per coin, so two coins give 1.96.
                damage.percentMultiplier *= Math.Pow(DamagePerCoin, Count());
            }
            catch { }
            return false;
        }
    }
}
