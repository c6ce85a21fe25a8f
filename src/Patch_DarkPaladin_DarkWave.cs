/*
 * Once per Dark Paladin weapon instance, finds its DarkWave and DarkWave_2 skills. Through
 * reflection on private fields, it clears the movement block on every motion of each skill's
 * action, and for a charge action it points _earlyFinish at the object held in _finish. Tick is
 * called repeatedly and reads the player from Patch_ManeOfBeastKing._player. Static fields keep
 * the last player, the last weapon instance ID with its cached name check, and the ID already
 * processed. A change of player or weapon resets these caches, so the next matching weapon is
 * processed again.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;
using Characters;
using Characters.Actions;
using Characters.Gear.Weapons;
using Characters.Player;
using Action = Characters.Actions.Action;
using Motion = Characters.Actions.Motion;

namespace ZalmeZo
{
    // ===== 暗骑士 DarkWave：气波施放中可移动 =====
    // 每把暗骑士武器处理一次：清掉 DarkWave 各段动作的 _blockMovement，
    // 并把 ChargeAction 的 _earlyFinish 设成 _finish 的值。
    internal static class Patch_DarkPaladin_DarkWave
    {
        /// <summary>
        /// Resolved once, when the type is first used; if the private field does not exist the
        /// lookup yields null, and UnblockMotions then returns 0 instead of throwing.
        /// </summary>
        static readonly FieldInfo _fBlockMove = typeof(Motion).GetField("_blockMovement", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly FieldInfo _fEarly = typeof(ChargeAction).GetField("_earlyFinish", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly FieldInfo _fFinish = typeof(ChargeAction).GetField("_finish", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// _wId says which weapon instance _isDP describes, and _doneId is the instance already
        /// patched; int.MinValue stands for none.
        /// </summary>
        static int _wId = int.MinValue, _doneId = int.MinValue;
        static Character _player;
        static bool _isDP;
        static int _errLog;

        internal static void Tick()
        {
            try
            {
                Character p = Patch_ManeOfBeastKing._player;
                // Losing the player clears every cache, so a player who comes back is treated as
                // new.
                if (p == null || p.playerComponents == null) { _player = null; _wId = int.MinValue; _doneId = int.MinValue; return; }
                if (p != _player) { _player = p; _wId = int.MinValue; _doneId = int.MinValue; }
                Weapon w = CurrentWeapon(p);
                if (w == null || w.gameObject == null) { _wId = int.MinValue; return; }
                // Resetting _doneId means that switching away from a Dark Paladin weapon and back
                // patches it again, even when it is the same instance.
                if (!IsDarkPaladin(w)) { _doneId = int.MinValue; return; }           // 换武器 → 下把再处理
                int id = w.GetInstanceID();
                if (id == _doneId) return;                                            // 本把已处理
                List<SkillInfo> skills = w.currentSkills;
                // _doneId stays unset here, so a later Tick retries once the skill list is filled.
                if (skills == null || skills.Count == 0) return;                      // 还没初始化 → 下帧再试
                int handled = 0;
                for (int i = 0; i < skills.Count; i++)
                {
                    SkillInfo si = skills[i];
                    if (si == null) continue;
                    if (si.key != "DarkWave" && si.key != "DarkWave_2") continue;     // 只碰暗影弹
                    Action action = si.action;
                    if (action == null) continue;
                    int cleared = UnblockMotions(action);
                    bool killed = KillCharge(action);
                    // handled counts matched skills even when nothing changed, so a skill that was
                    // already unblocked still marks the weapon as done.
                    handled++;
                    if (cleared > 0 || killed) D.Line("[DP-WAVE] " + si.key + " → 施放中可移动（解锁 " + cleared + " 段动作）" + (killed ? " + 取消蓄力（点按即强化剑气）" : "（本招无蓄力）"));
                }
                // If no DarkWave key matched, the weapon stays unmarked and is scanned again on
                // every Tick.
                if (handled > 0) _doneId = id;
            }
            catch (Exception e)
            {
                // Post-increment means D.Err is reached only while _errLog is 0, 1 or 2; later
                // exceptions are swallowed without a call.
                if (_errLog++ < 3) D.Err("[DP-WAVE] Tick 异常: " + e);
            }
        }

        static Weapon CurrentWeapon(Character p)
        {
            try
            {
                WeaponInventory wp = p.playerComponents != null ? p.playerComponents.inventory.weapon : null;
                return wp != null ? wp.polymorphOrCurrent : null;
            }
            catch { return null; }
        }

        static bool IsDarkPaladin(Weapon w)
        {
            if (w == null || w.gameObject == null) { _wId = int.MinValue; return false; }
            int id = w.GetInstanceID();
            // On a cache hit the name is not read again; it is read and trimmed only when the
            // instance ID changes.
            if (id == _wId) return _isDP;
            _wId = id;
            string n = w.gameObject.name;
            // Instantiated objects carry a "(Clone)" suffix, so "DarkPaladin_2(Clone)" is cut to
            // "DarkPaladin_2" before the exact comparison.
            int ci = n.IndexOf("(Clone)", StringComparison.Ordinal);
            if (ci >= 0) n = n.Substring(0, ci);
            _isDP = n == "DarkPaladin" || n == "DarkPaladin_2";
            return _isDP;
        }

        // 清掉 Action.motions 里所有段的 _blockMovement，返回清掉的段数
        static int UnblockMotions(Action action)
        {
            if (_fBlockMove == null) return 0;
            Motion[] ms = action.motions;
            if (ms == null) return 0;
            int n = 0;
            for (int i = 0; i < ms.Length; i++)
            {
                Motion m = ms[i];
                if (m == null) continue;
                // Only motions whose flag was true are counted, so a second pass over the same
                // action returns 0.
                if ((bool)_fBlockMove.GetValue(m)) { _fBlockMove.SetValue(m, false); n++; }
            }
            return n;
        }

        // 把 ChargeAction 的 _earlyFinish 设成 _finish 的值；非 ChargeAction、字段缺失或出错时返回 false
        static bool KillCharge(Action action)
        {
            ChargeAction ca = action as ChargeAction;
            if (ca == null || _fEarly == null || _fFinish == null) return false;
            try
            {
                object f = _fFinish.GetValue(ca);
                object e = _fEarly.GetValue(ca);
                if (f == null) return false;
                // This compares references: when both fields already hold the same object, nothing
                // is written and the method still reports success.
                if (f == e) return true;        // 同一对象 → 视作已改
                _fEarly.SetValue(ca, f);
                return true;
            }
            catch { return false; }
        }
    }
}
