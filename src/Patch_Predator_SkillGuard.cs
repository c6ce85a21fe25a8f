/*
 * While a Predator weapon is held, applies a timed TakingDamage percent value of 0.7 to the
 * player's stat on every Tick in which one of its skill actions is running, each time with a
 * 0.25-second duration. A handler combined once per character into onKilled cuts the cooldown of
 * the first running skill slot by 30 percent. Each slot can get this once, until SyncSlots sees it
 * start a new cast. SyncSlots, called from Tick, tracks each slot's cooldown stacks to detect a
 * new cast and clear that slot's refund flag. The slot arrays hold eight entries, so both paths
 * ignore skills past the eighth.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;
using Characters;
using Characters.Actions;
using Characters.Gear.Weapons;
using Characters.Cooldowns;
using static Characters.Stat;
using Action = Characters.Actions.Action;
using Motion = Characters.Actions.Motion;
using Time = Characters.Cooldowns.Time;

namespace ZalmeZo
{
    // ===== 掠食者技能期间：减伤 30% + 击杀返还 30% 技能冷却 =====
    // 技能运行期间持续刷新一个受伤系数定时值；施放中击杀 → 该技能槽返还一次冷却。
    internal static class Patch_Predator_SkillGuard
    {
        const float DamageTaken = 0.7f;       // 技能期间受伤系数（≈30% 减伤）
        const float Refresh = 0.25f;          // 减伤定时值的持续时间（每帧刷新）
        const float RefundPercent = 0.3f;     // 击杀返还冷却 30%（ReduceCooldownPercent）

        static readonly Values _values = new Values(new Value(Category.Percent, Kind.TakingDamage, DamageTaken));

        static Character _player;
        static bool _wPredator;
        static int _wId = int.MinValue;
        static int _log, _errLog;
        static Character _hooked;                     // 已挂 onKilled 的角色（切角色时换挂）
        static int _log2;
        /// <summary>
        /// Kept in a static field so the same delegate instance is combined into onKilled every
        /// time; it is not rebuilt from the method group on each call.
        /// </summary>
        static readonly Character.OnKilledDelegate _onKilled = OnKilled;
        // 每槽上次的冷却层数，以及本次施放是否已返还
        static readonly int[] _lastStacks = new int[8];
        static readonly bool[] _refunded = new bool[8];
        // 换武器 → 清真值表，避免旧武器的返还标记挡住新武器同槽位的返还
        static int _slotStamp = int.MinValue;

        /// <summary>
        /// RunningSkill uses this to recognise a StreakAction's finishing motion; if the field is
        /// absent, streak actions count like any other running action.
        /// </summary>
        static readonly FieldInfo _fFinishMotion = typeof(StreakAction).GetField("_fullStreakEndMotion", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static void Tick()
        {
            try
            {
                Character p = Patch_ManeOfBeastKing._player;
                // Clears _player but not _hooked, so the handler stays combined on the previous
                // character.
                if (p == null || p.stat == null) { _player = null; _wId = int.MinValue; return; }
                if (p != _player) { _player = p; _wId = int.MinValue; }
                // The hook is attached before the weapon check, so it exists even while another
                // weapon is held; OnKilled does its own weapon filtering.
                Hook(p);
                Weapon w = CurrentWeapon(p);
                // Resetting the stamp makes SyncSlots clear all slot state the next time a
                // Predator weapon is seen.
                if (!IsPredator(w)) { _slotStamp = int.MinValue; return; }          // 非掠食者场景完全沉默
                // Stacks are sampled on every Predator tick, including ticks when no skill is
                // running, so a drop from full is seen right away.
                SyncSlots(w);
                SkillInfo running = RunningSkill(p, w);
                if (running == null) return;                                        // 没在放技能 → 不挂减伤
                p.stat.AttachOrUpdateTimedValues(_values, Refresh, null);           // 挂定时值：takingDamage ×0.7，每帧刷新持续时间
                if (_log < 3) { _log++; D.Line("[PRED] 技能期间减伤 30% 生效（" + WeaponName(w) + " / " + running.key + "）"); }
            }
            catch (Exception e)
            {
                if (_errLog++ < 3) D.Err("[PRED] 减伤 Tick 异常: " + e);
            }
        }

        static Weapon CurrentWeapon(Character p)
        {
            try
            {
                Characters.Player.WeaponInventory wp = p.playerComponents != null ? p.playerComponents.inventory.weapon : null;
                return wp != null ? wp.polymorphOrCurrent : null;
            }
            catch { return null; }
        }

        static string WeaponName(Weapon w)
        {
            if (w == null || w.gameObject == null) return "null";
            string n = w.gameObject.name;
            int ci = n.IndexOf("(Clone)", StringComparison.Ordinal);
            return ci >= 0 ? n.Substring(0, ci) : n;
        }

        static bool IsPredator(Weapon w)
        {
            if (w == null || w.gameObject == null) { _wId = int.MinValue; return false; }
            int id = w.GetInstanceID();
            // Shares _wId with Tick's player-change reset, so a new player forces a fresh name
            // check.
            if (id == _wId) return _wPredator;
            _wId = id;
            string n = WeaponName(w);
            _wPredator = n == "Predator" || n == "Predator_2";
            return _wPredator;
        }

        // 取「正在施放的掠食者技能」：跳过正在播放连击结束动作的 StreakAction
        static SkillInfo RunningSkill(Character p, Weapon w)
        {
            List<SkillInfo> skills = w.currentSkills;
            if (skills == null) return null;
            for (int i = 0; i < skills.Count; i++)
            {
                SkillInfo si = skills[i];
                if (si == null) continue;
                Action action = si.action;
                if (action == null || !action.running) continue;
                if (_fFinishMotion != null && action is StreakAction)
                {
                    Motion fm = _fFinishMotion.GetValue(action) as Motion;
                    // A StreakAction still reports running while its finishing motion plays, so
                    // that phase is skipped and the next running skill in the list, if any, is
                    // returned.
                    if (fm != null && p.motion == fm) continue;             // 连击结束动作：不算「施放中」
                }
                return si;
            }
            return null;
        }

        // ===== 击杀返还冷却：施放中击杀 → 该 Slot 减 30% 冷却 =====

        // 挂到 Character.onKilled。每次施放 / 每 Slot 最多返还一次
        static void Hook(Character p)
        {
            // Compared by reference: the handler is combined once per distinct character and is
            // never removed.
            if (p == _hooked) return;
            _hooked = p;
            try
            {
                p.onKilled = (Character.OnKilledDelegate)Delegate.Combine(p.onKilled, _onKilled);
                D.Line("[PRED][PATCHED] Character::onKilled 挂钩完成（击杀返还冷却就绪）");
            }
            catch (Exception e)
            {
                if (_errLog++ < 3) D.Err("[PRED] onKilled 挂钩失败: " + e);
            }
        }

        static void OnKilled(Characters.ITarget target, ref Characters.Damage damage)
        {
            try
            {
                Character p = Patch_ManeOfBeastKing._player;
                if (p == null || p.stat == null) return;
                Weapon w = CurrentWeapon(p);
                if (!IsPredator(w)) return;
                List<SkillInfo> skills = w.currentSkills;
                if (skills == null) return;
                // Clamped to the eight-entry array: with 10 skills, only indices 0 to 7 are
                // checked.
                int n = skills.Count < _refunded.Length ? skills.Count : _refunded.Length;
                for (int i = 0; i < n; i++)
                {
                    SkillInfo si = skills[i];
                    if (si == null) continue;
                    Action act = si.action;
                    if (act == null || !act.running || _refunded[i]) continue;      // 没放或本 Slot 已返还过 → 跳过
                    Time ti = TimeOf(si);
                    // Stacks at maxStack, such as 1 of 1, mean no charge is being recovered; only
                    // a slot below that, such as 0 of 1, gets the reduction.
                    if (ti == null || ti.stacks >= ti.maxStack) continue;           // 层数已满：没有冷却可返还
                    ti.ReduceCooldownPercent(RefundPercent);                        // 返还 30% 冷却
                    _refunded[i] = true;
                    if (_log2 < 3) { _log2++; D.Line("[PRED] 技能期间击杀 → 返还 30% 冷却（" + si.key + "）"); }
                    // Returns after the first refunded slot, so one kill refunds at most one skill
                    // even when several are running.
                    return;
                }
            }
            catch (Exception e)
            {
                if (_errLog++ < 3) D.Err("[PRED] 击杀返还异常: " + e);
            }
        }

        // 就绪检测：某 Slot 层数从「满」变「未满」= 技能刚被施放 → 清该槽的返还标记
        static void SyncSlots(Weapon w)
        {
            List<SkillInfo> skills = w.currentSkills;
            if (skills == null) return;
            int st = w.GetInstanceID();
            // A new weapon instance zeroes the stack history and clears every refund flag.
            if (st != _slotStamp) { _slotStamp = st; for (int k = 0; k < _lastStacks.Length; k++) { _lastStacks[k] = 0; _refunded[k] = false; } }  // 换武器 → 旧真值表作废
            int n = skills.Count < _lastStacks.Length ? skills.Count : _lastStacks.Length;
            for (int i = 0; i < n; i++)
            {
                Time ti = TimeOf(skills[i]);
                // A slot without a Simple cooldown is set to -1, so on the next tick it cannot
                // pass the full-to-not-full test.
                if (ti == null) { _lastStacks[i] = -1; continue; }
                int s = ti.stacks;
                // Example with maxStack 1: stacks were 1 on the last tick and are 0 now, so a cast
                // is detected and the flag is cleared. After a weapon change _lastStacks is 0, so
                // no cast is detected on the first tick, but the reset has already cleared the
                // flags.
                if (s < ti.maxStack && _lastStacks[i] >= ti.maxStack) _refunded[i] = false;     // slot 从满降下来 → 本次施放可再返还
                _lastStacks[i] = s;
            }
        }

        // 读 SkillInfo.action.cooldown.time（仅计时型冷却）
        static Time TimeOf(SkillInfo si)
        {
            if (si == null) return null;
            Action act = si.action;
            if (act == null) return null;
            CooldownSerializer cs = act.cooldown;
            // Only the Simple cooldown type yields a Time; for any other type this returns null,
            // and both refunds and slot tracking skip that slot.
            if (cs == null || cs.type != CooldownSerializer.Type.Simple) return null;
            return cs.time;
        }
    }
}
