/*
 * Three Harmony patches change the Clown weapon, and only for player characters. The first raises
 * the air-attack limit from 1 to 2 when LimitedTimesOnAirConstraint is initialized for an Attack
 * action. The second postfixes SimpleAction.TryStart so that a successful Swap replays its motion
 * after a delay, through a coroutine. The third adds a prefix and a postfix to the same TryStart,
 * so that a Secondary action named like "Highlight" can be replayed once in the air while its
 * cooldown runs. Each class keeps its own static state and its own copy of the Clown check, and
 * nothing changes until Install is called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Characters;
using Characters.Actions;
using Characters.Actions.Constraints;
using Characters.Cooldowns;
using Characters.Gear;
using Characters.Gear.Weapons;
using Characters.Movements;
using HarmonyLib;
using UnityEngine;
using Action = Characters.Actions.Action;
using Motion = Characters.Actions.Motion;

namespace ZalmeZo
{
    // ─────────────────────────────────────────────────────────────
    // Clown
    //
    //  1) 小丑空中普攻次數 1 → 2
    //  2) 替換技：觸發後延遲再放一次同一動作（第二次跳躍 + 匕首）
    //  3) 高潮：滯空時可追加一次
    // ─────────────────────────────────────────────────────────────

    // 【1】LimitedTimesOnAirConstraint 空中使用次數上限。
    //   觸發點 = Initilaize(Action) postfix：只改小丑玩家的普攻 action。
    internal static class Patch_Clown_AirAttackTwice
    {
        private const int AirAttackTimes = 2;   // 小丑空中普攻 1 → 2 次
        /// <summary>
        /// Reflection handles to the constraint's private maximum and remaining-count fields.
        /// Install refuses to patch if either is null, so Postfix uses them without checks.
        /// </summary>
        private static FieldInfo _fMaxTimes, _fRemain;
        /// <summary>
        /// Shared by success and error messages; only the first 8 increments produce output.
        /// </summary>
        private static int _log;

        internal static void Install(Harmony h)
        {
            try
            {
                Type t = typeof(LimitedTimesOnAirConstraint);
                _fMaxTimes = t.GetField("_maxTimes", BindingFlags.NonPublic | BindingFlags.Instance);
                _fRemain = t.GetField("_remain", BindingFlags.NonPublic | BindingFlags.Instance);
                MethodInfo target = AccessTools.Method(t, "Initilaize", new Type[] { typeof(Action) });
                MethodInfo post = AccessTools.Method(typeof(Patch_Clown_AirAttackTwice), nameof(Postfix), new Type[] { t, typeof(Action) });
                // Any missing piece stops before h.Patch, so a changed game type leaves the
                // vanilla limit in place instead of failing inside every Initilaize.
                if (target == null || post == null || _fMaxTimes == null || _fRemain == null)
                {
                    D.Err("[CLOWN] 缺件 —— 空中普攻 2 次未安装（target=" + (target != null) + ", post=" + (post != null) +
                        ", f=" + (_fMaxTimes != null) + "/" + (_fRemain != null) + "）");
                    return;
                }
                h.Patch(target, postfix: new HarmonyMethod(post));
                D.Line("[CLOWN][PATCHED] LimitedTimesOnAirConstraint::Initilaize（小丑空中普攻 1 → " + AirAttackTimes + " 次）");
            }
            catch (Exception e) { D.Err("[CLOWN] Install 异常: " + e); }
        }

        /// <summary>
        /// Runs after every constraint's Initilaize but acts only on Attack actions owned by a
        /// Clown player. It writes both fields so that the remaining count matches the new maximum
        /// at once.
        /// </summary>
        private static void Postfix(LimitedTimesOnAirConstraint __instance, Action action)
        {
            try
            {
                if (action == null) return;
                if (action.type != Action.Type.Attack) return;
                Character ch = action.owner;
                if (ch == null || !IsClownPlayer(ch, action)) return;
                _fMaxTimes.SetValue(__instance, AirAttackTimes);
                _fRemain.SetValue(__instance, AirAttackTimes);
                if (_log++ < 8) D.Line("[CLOWN] 空中普攻次数 → " + AirAttackTimes + "（" + ch.name + "）");
            }
            catch (Exception e) { if (_log++ < 8) D.Err("[CLOWN] Initilaize Postfix 异常: " + e.Message); }
        }

        /// <summary>
        /// The character must have readable, non-null playerComponents; a throwing getter counts as
        /// not a player. Then "Clown" is searched for, ignoring case, in the current weapon's name,
        /// then in the action's transform and up to 7 parents (8 transforms in all). Example: a
        /// transform chain Attack → Skills → Clown matches at the third step. The other two Clown
        /// classes each hold their own copy of this test.
        /// </summary>
        private static bool IsClownPlayer(Character c, Action action)
        {
            try { if (c.playerComponents == null) return false; } catch { return false; }
            Weapon wp = Dominator.CurrentWeapon(c);
            if (wp != null && wp.name != null && wp.name.IndexOf("Clown", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            Transform cur = action != null ? action.transform : null;
            for (int i = 0; cur != null && i < 8; i++, cur = cur.parent)
                if (!string.IsNullOrEmpty(cur.name) && cur.name.IndexOf("Clown", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
    }

    // 【2】替換技：TryStart 成功後，延遲再放一次同一動作（第二次跳躍 + 第二輪匕首）。
    internal static class Patch_Clown_SwapDoubleJump
    {
        private const float MinDelay = 0.42f;
        private static int _log;
        private static int _err;

        internal static void Install(Harmony h)
        {
            try
            {
                MethodInfo target = AccessTools.Method(typeof(SimpleAction), "TryStart");
                MethodInfo post = AccessTools.Method(typeof(Patch_Clown_SwapDoubleJump), nameof(Postfix), new Type[] { typeof(SimpleAction), typeof(bool) });
                if (target == null || post == null) { D.Err("[CLOWN] 缺件 —— 替换技二段跳未安装（target=" + (target != null) + ", post=" + (post != null) + "）"); return; }
                h.Patch(target, postfix: new HarmonyMethod(post));
                D.Line("[CLOWN][PATCHED] SimpleAction::TryStart（小丑替换技：跳两次，第二次再放一轮匕首）");
            }
            catch (Exception e) { D.Err("[CLOWN] 替换技 Install 异常: " + e); }
        }

        private static void Postfix(SimpleAction __instance, bool __result)
        {
            try
            {
                if (!__result || __instance == null) return;
                if (__instance.type != Action.Type.Swap) return;
                Motion mo = __instance.motion;
                if (mo == null) return;
                Character ch = __instance.owner;
                if (ch == null || !IsClownPlayer(ch, __instance)) return;
                // 去重：同一實例 1 秒內不重複排入
                int id = __instance.GetInstanceID();
                float now = UnityEngine.Time.unscaledTime;
                if (_scheduled.TryGetValue(id, out float t0) && now - t0 < 1.0f) return;
                // Clearing the whole map past 64 entries keeps it bounded, at the cost of
                // forgetting recent timestamps.
                if (_scheduled.Count > 64) _scheduled.Clear();
                // This is recorded before the coroutine starts, so even when Plugin.Instance is
                // null this instance is blocked for the next second.
                _scheduled[id] = now;
                // 延遲 ≈ 動作長度 × 0.9，下限 0.42
                float delay = Mathf.Max(MinDelay, mo.length * 0.9f);
                // Example: a 0.3 s motion gives max(0.42, 0.27) = 0.42 s, and a 1.0 s motion gives
                // 0.9 s.
                if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(SecondJump(ch, mo, delay));
                if (_log++ < 8) D.Line("[CLOWN] 替换技排入第二次跳跃（延迟 " + delay.ToString("0.00") + "s）");
            }
            catch (Exception e) { if (_err++ < 5) D.Err("[CLOWN] 替换技 TryStart Postfix 异常: " + e.Message); }
        }

        private static readonly System.Collections.Generic.Dictionary<int, float> _scheduled = new System.Collections.Generic.Dictionary<int, float>();   // SimpleAction → 已排入時刻（去重）

        /// <summary>
        /// WaitForSeconds counts scaled game time, while the 1-second dedup uses unscaled time.
        /// After the wait, the owner, its active state, the motion's action and the Clown check are
        /// all tested again, because any of them may have changed. The motion is then started
        /// directly with DoAction rather than through TryStart.
        /// </summary>
        private static IEnumerator SecondJump(Character owner, Motion motion, float delay)
        {
            yield return new WaitForSeconds(delay);
            if (owner == null || motion == null) yield break;
            if (owner.gameObject == null || !owner.gameObject.activeSelf) yield break;
            Action a = motion.action;
            if (a == null || !IsClownPlayer(owner, a)) yield break;
            try { owner.DoAction(motion, 1f, false); if (_log++ < 8) D.Line("[CLOWN] 替换技第二次跳跃 / 第二轮匕首"); }
            catch (Exception e) { if (_err++ < 5) D.Err("[CLOWN] 第二次跳跃异常: " + e.Message); }
        }

        private static bool IsClownPlayer(Character c, Action action)
        {
            try { if (c.playerComponents == null) return false; } catch { return false; }
            Weapon wp = Dominator.CurrentWeapon(c);
            if (wp != null && wp.name != null && wp.name.IndexOf("Clown", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            Transform cur = action != null ? action.transform : null;
            for (int i = 0; cur != null && i < 8; i++, cur = cur.parent)
                if (!string.IsNullOrEmpty(cur.name) && cur.name.IndexOf("Clown", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
    }

    // 【3】高潮：滯空時可追加一次。
    //   Postfix：高潮起手成功 → 武裝一次，並訂閱落地（落地即解除）。
    //   Prefix：已武裝 + 高潮 + 主角滯空 + 冷卻中 → 直接 DoAction 重放動作一次，不消耗冷卻，之後解除武裝。
    internal static class Patch_Clown_ClimaxAirReuse
    {
        /// <summary>
        /// Unscaled time of the last replay done by Prefix, or -1 when none is pending. Postfix
        /// uses it to recognise the call whose original TryStart was skipped.
        /// </summary>
        private static float _shortCircuitAt = -1f;

        /// <summary>
        /// The character whose onGrounded this class is subscribed to. Landing clears only _armed,
        /// so the subscription stays until Arm sees another owner.
        /// </summary>
        private static Character _armedOwner;
        private static bool _armed;
        private static int _log;
        private static int _err;
        private const string ClimaxObjectName = "Highlight";

        internal static void Install(Harmony h)
        {
            try
            {
                MethodInfo target = AccessTools.Method(typeof(SimpleAction), "TryStart");
                MethodInfo pre = AccessTools.Method(typeof(Patch_Clown_ClimaxAirReuse), nameof(Prefix));
                MethodInfo post = AccessTools.Method(typeof(Patch_Clown_ClimaxAirReuse), nameof(Postfix));
                if (target == null || pre == null || post == null) { D.Err("[CLOWN] 缺件 —— 高潮空中追加未安装（target=" + (target != null) + ", pre=" + (pre != null) + ", post=" + (post != null) + "）"); return; }
                // Harmony still runs the postfix when the prefix returns false, which is why
                // Postfix needs _shortCircuitAt.
                h.Patch(target, prefix: new HarmonyMethod(pre), postfix: new HarmonyMethod(post));
                D.Line("[CLOWN][PATCHED] SimpleAction::TryStart（高潮：滞空时可追加一次）");
            }
            catch (Exception e) { D.Err("[CLOWN] 高潮 Install 异常: " + e); }
        }

        /// <summary>
        /// Replays only if the bonus is armed, the action is Climax, the owner is a Clown player,
        /// the owner is airborne and the cooldown cannot be used. With a ready cooldown, the
        /// original TryStart runs and spends it. On a replay, __result is forced true and returning
        /// false skips the original, so the cooldown is left untouched.
        /// </summary>
        private static bool Prefix(SimpleAction __instance, ref bool __result)
        {
            try
            {
                if (!_armed) return true;
                if (!IsClimax(__instance)) return true;
                Character ch = __instance.owner;
                if (ch == null || !IsClownPlayer(ch, __instance)) return true;
                Movement mv = ch.movement;
                if (mv == null || mv.isGrounded) return true;
                CooldownSerializer cs = __instance.cooldown;
                if (cs == null || cs.canUse) return true;
                Motion mo = __instance.motion;
                if (mo == null) return true;
                // Cleared before DoAction, so the bonus is spent even if DoAction throws. The
                // catch then returns true and the original TryStart runs.
                _armed = false;
                ch.DoAction(mo, 1f, false);
                __result = true;
                _shortCircuitAt = UnityEngine.Time.unscaledTime;
                if (_log++ < 10) D.Line("[CLOWN] 高潮 · 空中追加一次（冷却不消耗，剩 " + (cs.time != null ? cs.time.remainTime.ToString("0.0") : "?") + "s）");
                return false;
            }
            catch (Exception e) { if (_err++ < 5) D.Err("[CLOWN] 高潮 Prefix 异常: " + e.Message); return true; }
        }

        /// <summary>
        /// If less than 0.05 s of unscaled time has passed since a Prefix replay, the marker is
        /// reset and the method returns, so a replay never re-arms itself. Example: Climax starts
        /// on the ground at t=10 and arms the bonus. Pressing again in the air at t=12 during the
        /// cooldown replays and sets the marker. That call's Postfix sees 0 s elapsed and exits.
        /// </summary>
        private static void Postfix(SimpleAction __instance, bool __result)
        {
            try
            {
                if (_shortCircuitAt >= 0f && UnityEngine.Time.unscaledTime - _shortCircuitAt < 0.05f) { _shortCircuitAt = -1f; return; }
                if (!__result) return;
                if (!IsClimax(__instance)) return;
                Character ch = __instance.owner;
                if (ch == null || !IsClownPlayer(ch, __instance)) return;
                Arm(ch);
                if (_log++ < 10) D.Line("[CLOWN] 高潮起手 → 武装一次空中追加");
            }
            catch (Exception e) { if (_err++ < 5) D.Err("[CLOWN] 高潮 Postfix 异常: " + e.Message); }
        }

        /// <summary>
        /// Needs type Secondary and a GameObject name containing "Highlight", ignoring case. An
        /// empty name never matches.
        /// </summary>
        private static bool IsClimax(SimpleAction a)
        {
            if (a == null) return false;
            if (a.type != Action.Type.Secondary) return false;
            GameObject go = a.gameObject;
            if (go == null || string.IsNullOrEmpty(go.name)) return false;
            return go.name.IndexOf(ClimaxObjectName, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsClownPlayer(Character c, Action action)
        {
            try { if (c.playerComponents == null) return false; } catch { return false; }
            Weapon wp = Dominator.CurrentWeapon(c);
            if (wp != null && wp.name != null && wp.name.IndexOf("Clown", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            Transform cur = action != null ? action.transform : null;
            for (int i = 0; cur != null && i < 8; i++, cur = cur.parent)
                if (!string.IsNullOrEmpty(cur.name) && cur.name.IndexOf("Clown", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Subscribes only when the owner changes, after Disarm unhooks the previous owner, so
        /// re-arming the same character adds no extra handlers. A failed subscription is logged,
        /// but the owner is still recorded and the bonus is still armed.
        /// </summary>
        private static void Arm(Character c)
        {
            if (c == null) return;
            if (_armedOwner != c) { Disarm(); _armedOwner = c; try { Movement m = c.movement; if (m != null) m.onGrounded += OnGrounded; } catch (Exception e) { if (_err++ < 5) D.Err("[CLOWN] 高潮订阅落地异常: " + e.Message); } }
            _armed = true;
        }

        private static void Disarm()
        {
            if (_armedOwner != null) { try { Movement m = _armedOwner.movement; if (m != null) m.onGrounded -= OnGrounded; } catch { } }
            _armedOwner = null;
            _armed = false;
        }

        /// <summary>
        /// Landing cancels an unused air reuse.
        /// </summary>
        private static void OnGrounded() { _armed = false; }
    }
}
