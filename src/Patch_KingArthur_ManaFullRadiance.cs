/*
 * Watches for up plus a fresh attack press while the human-form weapon is held with a full gauge,
 * then force-starts the transform action. On later ticks it waits for the polymorph weapon to
 * appear and force-starts SwordWave. _armedAt marks a pending transform, while _verifyAt and
 * _verifyAction schedule a check 0.6 seconds after the release. Before SwordWave starts,
 * reflection raises the polymorph passive's private _maintainTime to a value derived from the
 * remaining gauge and the unpolymorph tail time. Every delay and timeout compares Time.time with a
 * stored timestamp, so they move forward only as often as Tick is called.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;
using InControl;
using Characters;
using Characters.Controllers;
using Characters.Actions;
using Characters.Gear.Weapons;
using Characters.Gear.Weapons.Gauges;
using Characters.Player;
using Characters.Abilities.Weapons.KingArthur;
using Action = Characters.Actions.Action;
using Motion = Characters.Actions.Motion;

namespace ZalmeZo
{
    // ===== 亚瑟：能量满时 ↑+攻击 → 起变身，随后释放「最终光辉」=====
    // 流程：人形武器、能量满、方向向上且攻击键按下 → ForceStart「Change To Enhanced」；
    //   变身武器出现并经过 TriggerDelay 后 → ForceStart SwordWave；0.6 秒后验证动作是否在跑。
    internal static class Patch_KingArthur_ManaFullRadiance
    {
        const string HumanWeapon    = "KingArthur";
        const string ChangeAction   = "Change To Enhanced";
        const string RadianceAction = "SwordWave";   // 最终光辉
        /// <summary>
        /// Compared with PlayerInput.direction.y, so the stick must point mostly upward; a diagonal
        /// such as (0.8, 0.6) does not count.
        /// </summary>
        const float  UpThreshold    = 0.66f;         // 方向 y 超过此值才算「上」
        const float  TriggerDelay   = 0.12f;         // 变身开始后至少等待此时长再放光辉

        static Character _player;
        static PlayerInput _input;
        /// <summary>
        /// Any non-negative value is the Time.time at which the transform was forced, and
        /// everything after the arming check in Tick runs only while it is set.
        /// </summary>
        static float _armedAt = -1f;      // 变身开始时间（-1=未启动）
        static float _verifyAt = -1f;     // 放 SwordWave 后的验证时刻
        /// <summary>
        /// Holds the SwordWave action that was started last, kept only until the verification tick
        /// reads its running flag.
        /// </summary>
        static Action _verifyAction;
        static int _log;
        static int _errLog;
        static int _polyLog;
        /// <summary>
        /// Remembers which _armedAt has already been reported, so each transform is reported once,
        /// and _polyLog limits this to five in total.
        /// </summary>
        static float _polyLoggedAt = -1f;

        /// <summary>
        /// Private fields of the polymorph passive read by BoostWaveHoldTime and
        /// ComputeHoldSeconds; any of them may be null if the name does not exist, and each user
        /// checks for that.
        /// </summary>
        static readonly FieldInfo _fPolyPassiveInstance = typeof(KingArthurPolymorphPassive).GetField("_instance", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly FieldInfo _fPolyMaintainTime = typeof(KingArthurPolymorphPassive.Instance).GetField("_maintainTime", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly FieldInfo _fPolyGauge = typeof(KingArthurPolymorphPassive).GetField("_gauge", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly FieldInfo _fPolyManaCost = typeof(KingArthurPolymorphPassive).GetField("_manaCost", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly FieldInfo _fPolyUnpolymorph = typeof(KingArthurPolymorphPassive).GetField("_unpolymorphPassive", BindingFlags.Instance | BindingFlags.NonPublic);
        // 剑气蓄势由变身被动 Instance._maintainTime 决定：放招前把它抬到「当前能量 ÷ 单次消耗 + 解除后摇」
        const float FallbackHoldSeconds = 16.3f;   // 取不到数值时的保底
        const float HoldCapSeconds = 25f;          // 硬顶，防止奇怪参数把蓄势拉爆

        internal static void Tick()
        {
            try
            {
                Character p = Patch_ManeOfBeastKing._player;
                // Reset also drops the cached PlayerInput, because it belongs to the previous
                // character.
                if (p == null) { Reset(); return; }
                if (p != _player) { Reset(); _player = p; }

                // 放光辉后：验证 SwordWave 真的在跑，否则提示
                if (_verifyAt > 0f && Time.time >= _verifyAt)
                {
                    _verifyAt = -1f;
                    // A failed start is reported only while the character is still transformed; if
                    // the form has already reverted, the check is dropped silently.
                    if (PolymorphWeapon(p) != null)          // 还在变身形态
                    {
                        if (_verifyAction == null || !_verifyAction.running)
                            { if (_errLog++ < 3) D.Err("[KA-RAD] SwordWave ForceStart 未生效（仍在变身形态且动作未运行）"); }
                    }
                    _verifyAction = null;
                }

                // 人形武器下 ↑+攻击（能量满）→ 直接起变身动作
                if (_armedAt < 0f && PolymorphWeapon(p) == null &&
                    WeaponName(CurrentWeapon(p)) == HumanWeapon && TryTriggerByUp(p))
                {
                    _armedAt = Time.time;
                    // 已起变身：之后的帧等待变身武器出现
                    return;
                }
                if (_armedAt < 0f) return;     // 什么都没起：不干预

                // —— 从这里起：变身已触发 ——
                Weapon pw = PolymorphWeapon(p);
                if (pw == null)
                {
                    // The timeout is measured from _armedAt: armed at 10.0 with still no polymorph
                    // weapon at 13.1, the attempt is disarmed.
                    if (Time.time - _armedAt > 3f)   // 超过 3 秒还没拿到变身武器：放弃
                    {
                        _armedAt = -1f;
                        if (_errLog++ < 3) D.Err("[KA-RAD] 变身未生效（polymorphWeapon 仍为 null）—— 光辉未放出");
                    }
                    return;
                }
                float elapsed = Time.time - _armedAt;
                if (_polyLog < 5 && _polyLoggedAt != _armedAt)       // 每次变身记一次（校验变身生效）
                {
                    _polyLog++;
                    _polyLoggedAt = _armedAt;
                    D.Line("[KA-RAD] 变身生效：polymorphWeapon=" + WeaponName(pw) + " actions=" + (p.actions != null ? p.actions.Count : -1));
                }
                // With TriggerDelay at 0.12, a transform armed at 5.00 cannot release before
                // Time.time reaches 5.12.
                if (elapsed < TriggerDelay) return;   // 还在变身动作里

                // 1.5 秒内变身动作仍在跑 → 等它跑完
                Motion running = p.motion;
                // The wait is bounded: after 1.5 seconds SwordWave is forced even if a motion
                // whose action name contains the transform name is still running.
                if (elapsed < 1.5f && running != null && running.running && running.action != null &&
                    running.action.gameObject != null &&
                    running.action.gameObject.name.IndexOf(ChangeAction, StringComparison.Ordinal) >= 0)
                    return;

                // 强制起光辉动作（Character 列表优先 → 武器子节点兜底）
                Action act = FindAction(p, RadianceAction)
                          ?? FindActionUnder(pw, RadianceAction);
                // A missing action keeps the transform armed, and it is searched for again on
                // later ticks until three seconds after arming.
                if (act == null)
                {
                    if (elapsed > 3f)
                    {
                        _armedAt = -1f;
                        if (_errLog++ < 3) D.Err("[KA-RAD] 变身后找不到 SwordWave（武器=" + WeaponName(pw) + " actions=" + (p.actions != null ? p.actions.Count : -1) + "）");
                    }
                    return;
                }
                // If the action is already running, the transform is disarmed without a second
                // ForceStart.
                if (act.running) { _armedAt = -1f; return; }

                // Disarmed before the boost and ForceStart, so an exception in those steps cannot
                // make later ticks fire again.
                _armedAt = -1f;
                BoostWaveHoldTime(pw);          // 剑气蓄势抬到当前能量可撑的上限（在发招前写）
                act.ForceStart();
                // The check runs at the top of the first Tick at or after this time.
                _verifyAt = Time.time + 0.6f;
                _verifyAction = act;
                if (_log < 8) { _log++; D.Line("[KA-RAD] 已释放最终光辉（" + WeaponName(pw) + " / " + RadianceAction + "）：能量清零并自动变回人形"); }
            }
            catch (Exception e)
            {
                if (D.Once("ka_rad_err")) D.Err("[KA-RAD] Tick 异常: " + e);
            }
        }

        // ↑+攻击：攻击键刚按下、方向 y 超过阈值、能量满、不在跳跃动作中 → 起变身
        static bool TryTriggerByUp(Character p)
        {
            // The PlayerInput lookup is cached, and Reset clears it when the player changes.
            if (_input == null)
            {
                _input = p.GetComponent<PlayerInput>();
                if (_input == null) return false;     // 没有 PlayerInput
            }
            PlayerAction atk = _input.attack;
            // WasPressed holds only on the frame the button goes down, so holding attack does not
            // trigger again.
            if (atk == null || !atk.WasPressed) return false;
            if (_input.direction.y <= UpThreshold) return false;
            if (!IsGaugeFull(p)) return false;
            Motion mm = p.motion;
            // Any running motion whose object name contains "Jump" blocks the trigger.
            if (mm != null && mm.running && mm.gameObject != null && mm.gameObject.name.IndexOf("Jump", StringComparison.Ordinal) >= 0) return false;
            Action ca = FindAction(p, ChangeAction);
            // A transform that is already running is not restarted, and returning false leaves
            // _armedAt unset.
            if (ca == null || ca.running) return false;
            ca.ForceStart();
            if (_log < 5) { _log++; D.Line("[KA-RAD] ↑+攻击（能量满）→ 起变身，随后自动释放最终光辉"); }
            return true;
        }

        static bool IsGaugeFull(Character p)
        {
            Weapon w = CurrentWeapon(p);
            ValueGauge g = w != null ? w.gauge as ValueGauge : null;
            if (g == null) return false;
            // There is a half-unit tolerance: with maxValue 100, a currentValue of 99.5 already
            // counts as full.
            return g.currentValue >= g.maxValue - 0.5f;
        }

        /// <summary>
        /// Clears all pending work but leaves _log, _errLog and _polyLog untouched, so their caps
        /// carry across players.
        /// </summary>
        static void Reset()
        {
            _player = null;
            _input = null;
            _armedAt = -1f;
            _verifyAt = -1f;
            _verifyAction = null;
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

        /// <summary>
        /// Tick treats a non-null result as meaning the character is currently transformed; like
        /// the other inventory helpers, this one returns null on any exception.
        /// </summary>
        static Weapon PolymorphWeapon(Character p)
        {
            try
            {
                WeaponInventory wp = p.playerComponents != null ? p.playerComponents.inventory.weapon : null;
                return wp != null ? wp.polymorphWeapon : null;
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

        // 剑气蓄势：把变身被动 Instance._maintainTime 抬到当前能量可撑的秒数（只升不降）
        static void BoostWaveHoldTime(Weapon pw)
        {
            if (pw == null || pw.gameObject == null) return;
            if (_fPolyPassiveInstance == null || _fPolyMaintainTime == null)
            { if (_errLog++ < 3) D.Err("[KA-RAD] 找不到 KingArthurPolymorphPassive 的反射字段 —— 剑气仍是最低档"); return; }
            // The true argument includes inactive children, so a disabled passive component is
            // still found.
            KingArthurPolymorphPassiveComponent pc = pw.gameObject.GetComponentInChildren<KingArthurPolymorphPassiveComponent>(true);
            if (pc == null)
            { if (_errLog++ < 3) D.Err("[KA-RAD] 变身武器上找不到 KingArthurPolymorphPassiveComponent"); return; }
            object ability = pc.baseAbility;
            if (ability == null) return;
            object inst = _fPolyPassiveInstance.GetValue(ability);
            if (inst == null)
            { if (_errLog++ < 3) D.Err("[KA-RAD] 变身被动 _instance 为 null（可能还没 Attach）"); return; }
            try
            {
                float hold = ComputeHoldSeconds(ability);                // 当前能量可撑的最长秒数
                float maintain = (float)_fPolyMaintainTime.GetValue(inst);
                // The value only goes up: a maintain time already above the computed hold is kept
                // as it is.
                if (maintain < hold) _fPolyMaintainTime.SetValue(inst, hold);
                if (_log < 8) { _log++; D.Line("[KA-RAD] 剑气蓄势垫底：" + maintain.ToString("0.00") + "s → " + hold.ToString("0.00") + "s"); }
            }
            catch (Exception e) { if (D.Once("ka_rad_boost_err")) D.Err("[KA-RAD] 垫蓄势异常: " + e); }
        }

        // 当前能量可撑的蓄势秒数 = currentValue ÷ 单次消耗 + 解除变身的 _overrideTime；不足 1 秒取保底，超过硬顶取硬顶
        static float ComputeHoldSeconds(object ability)
        {
            // Example: gauge 60, cost 5 and tail 1.3 give 60 / 5 + 1.3 = 13.3 seconds. Gauge 2 and
            // cost 5 give 0.4, which is below 1, so the 16.3 fallback is used. Gauge 200 and cost
            // 5 give at least 40, which is capped at 25.
            float hold = FallbackHoldSeconds;
            try
            {
                ValueGauge gauge = _fPolyGauge != null ? _fPolyGauge.GetValue(ability) as ValueGauge : null;
                float cost = _fPolyManaCost != null ? (float)_fPolyManaCost.GetValue(ability) : 0f;
                float tail = 0f;
                object unpoly = _fPolyUnpolymorph != null ? _fPolyUnpolymorph.GetValue(ability) : null;
                if (unpoly != null)
                {
                    // Looked up on the object's runtime type on every call; if the field is
                    // absent, tail stays 0.
                    FieldInfo fo = unpoly.GetType().GetField("_overrideTime", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (fo != null) tail = (float)fo.GetValue(unpoly);
                }
                // With no gauge, or a cost of 0.01 or less, hold stays at the fallback and no
                // division by a near-zero cost takes place.
                if (gauge != null && cost > 0.01f) hold = gauge.currentValue / cost + tail;
            }
            catch (Exception e) { if (D.Once("ka_rad_hold_err")) D.Err("[KA-RAD] 计算蓄势上限异常: " + e.Message); }
            if (hold < 1f) hold = FallbackHoldSeconds;
            return hold > HoldCapSeconds ? HoldCapSeconds : hold;
        }

        // Character 路线按 gameObject 名字（去 (Clone)）找动作
        static Action FindAction(Character p, string goName)
        {
            List<Action> arr = p.actions;
            if (arr == null) return null;
            for (int i = 0; i < arr.Count; i++)
            {
                Action a = arr[i];
                if (a == null || a.gameObject == null) continue;
                string n = a.gameObject.name;
                int ci = n.IndexOf("(Clone)", StringComparison.Ordinal);
                if (ci >= 0) n = n.Substring(0, ci);
                // The match is exact after trimming, and the first action in list order wins.
                if (n == goName) return a;
            }
            return null;
        }

        // 武器子节点里找（动作可能挂在武器下，不在 Character.actions 里）
        static Action FindActionUnder(Weapon w, string goName)
        {
            if (w == null || w.gameObject == null) return null;
            // The true argument includes inactive children, so an action on a disabled child is
            // still found.
            Action[] acts = w.gameObject.GetComponentsInChildren<Action>(true);
            if (acts == null) return null;
            for (int i = 0; i < acts.Length; i++)
            {
                Action a = acts[i];
                if (a == null || a.gameObject == null) continue;
                string n = a.gameObject.name;
                int ci = n.IndexOf("(Clone)", StringComparison.Ordinal);
                if (ci >= 0) n = n.Substring(0, ci);
                if (n == goName) return a;
            }
            return null;
        }
    }
}
