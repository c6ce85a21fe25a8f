/*
 * When a player holding a WereWolf_4 weapon starts the Predation skill, its tear operation fires
 * immediately instead of waiting on the on-kill trigger. Install patches SimpleAction.TryStart
 * with a postfix and OperationByTrigger.Instance.OnTriggered with a prefix. It aborts before
 * patching if any of the five lookups fails. Both patches use FindTearOp, which finds the tear
 * operation through IsPredationAbility and ActionOf and caches it per character. The prefix also
 * rewrites that trigger's operations array so the kill no longer runs the tear.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Characters;
using Characters.Abilities;
using Characters.Abilities.Triggers;
using Characters.Actions;
using Characters.Operations;
using HarmonyLib;
using UnityEngine;
using Action = Characters.Actions.Action;

namespace ZalmeZo
{
    /// <summary>
    /// 狼人形态4（WereWolf_4）的「捕食」起手 → 直接放撕咬，不再等击杀触发。
    ///  · Postfix SimpleAction.TryStart：技能类起手、名带 "Predation"、玩家且武器名带 "WereWolf_4" 时，
    ///    找到挂在「捕食击杀」触发下的撕咬 op，立即 Run 一次；
    ///  · Prefix OperationByTrigger.Instance.OnTriggered：把这个撕咬 op 从「捕食击杀」触发里摘掉，免得击杀时再放一次。
    /// Install 出错只记日志，不影响其它补丁。
    /// </summary>
    internal static class Patch_Werewolf4_PredationTear
    {
        /// <summary>
        /// Keyed by character instance ID and never pruned. An op cached before StripFromKill
        /// removes it from the array is therefore still returned afterwards.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, Characters.Operations.CharacterOperation> _tearOp
            = new System.Collections.Generic.Dictionary<int, Characters.Operations.CharacterOperation>();
        /// <summary>
        /// Caches, per operation type, the first field of type Action, including a null for types
        /// that have none.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Type, FieldInfo> _actionField
            = new System.Collections.Generic.Dictionary<Type, FieldInfo>();

        /// <summary>
        /// Looked up lazily in IsPredationAbility on first need.
        /// </summary>
        private static FieldInfo _fInnerTrigger;
        private static FieldInfo _fAttackKey;
        /// <summary>
        /// _log caps info lines at ten and _err caps errors at five; both counters are shared by
        /// the two patches.
        /// </summary>
        private static int _log, _err;

        internal static void Install(Harmony h)
        {
            try
            {
                MethodInfo mTryStart = AccessTools.Method(typeof(SimpleAction), nameof(SimpleAction.TryStart));
                // Uses FindField so the private field is found even if it is declared on a base
                // class of OnKilled.
                _fAttackKey = FindField(typeof(OnKilled), "_attackKey");
                Type tOps = typeof(OperationByTrigger.Instance);
                MethodInfo mTrig = AccessTools.Method(tOps, "OnTriggered", Type.EmptyTypes);
                MethodInfo mPost = AccessTools.Method(typeof(Patch_Werewolf4_PredationTear), nameof(OnSkillStart), new[] { typeof(SimpleAction), typeof(bool) });
                MethodInfo mStr = AccessTools.Method(typeof(Patch_Werewolf4_PredationTear), nameof(StripFromKill), new[] { tOps });
                // All lookups are checked together, so either both patches are applied or neither
                // is; the log line shows which lookups succeeded.
                if (mTryStart == null || mPost == null || _fAttackKey == null || mTrig == null || mStr == null)
                {
                    D.Err("[WOLF] 缺件 —— 捕食起手撕咬未安装（tryStart=" + (mTryStart != null) + ", post=" + (mPost != null) + ", key=" + (_fAttackKey != null) + ", trig=" + (mTrig != null) + ", strip=" + (mStr != null) + "）");
                    return;
                }
                h.Patch(mTryStart, postfix: new HarmonyMethod(mPost));
                // 撕咬是捕食击杀触发里的一个 op：起手时手动 Run 一次，再把它从击杀触发里摘掉。
                h.Patch(mTrig, prefix: new HarmonyMethod(mStr));
                D.Line("[WOLF][PATCHED] SimpleAction::TryStart（捕食起手 → 直接放撕咬）");
            }
            catch (Exception e) { D.Err("[WOLF] 捕食撕咬 Install 异常: " + e); }
        }

        // postfix：本次 TryStart 真的启动（__result==true）时补放撕咬。
        private static void OnSkillStart(SimpleAction __instance, bool __result)
        {
            // TryStart's return value arrives as __result; if the action did not start, nothing
            // happens.
            if (!__result || __instance == null) return;
            try
            {
                if (__instance.type != Action.Type.Skill) return;                  // 只动技能类起手（捕食），不管普攻
                var name = __instance.name;                                        // 游戏对象名 = 动作资产名
                // A case-insensitive match on the action's object name.
                if (string.IsNullOrEmpty(name) || name.IndexOf("Predation", StringComparison.OrdinalIgnoreCase) < 0) return;
                var p = __instance.owner;
                if (p == null || !IsWerewolf4(p)) return;                          // 只管狼人形态4
                CharacterOperation tear = FindTearOp(p);
                if (tear == null) return;
                // Runs the same op instance the kill trigger would run, with the player as owner.
                tear.Run(p);
                if (_log++ < 10) D.Line("[WOLF] 捕食起手 → 撕咬（" + p.name + "）");
            }
            catch (Exception e) { if (_err++ < 5) D.Err("[WOLF] 撕咬触发异常: " + e.Message); }
        }

        // prefix：形态4 时，从「捕食击杀」触发里把撕咬摘掉（改由起手触发）；其余情况原样保留。
        private static void StripFromKill(OperationByTrigger.Instance __instance)
        {
            if (__instance == null) return;
            try
            {
                var p = __instance.owner;
                // Owners that are not werewolf form 4 keep the trigger's operations unchanged.
                if (p == null || !IsWerewolf4(p)) return;
                var ab = __instance.ability;
                if (ab == null || ab.operations == null || ab.operations.Length == 0) return;
                if (!IsPredationAbility(ab)) return;
                var tear = FindTearOp(p);
                if (tear == null) return;
                // Once the op has been removed it is absent from the array, so later triggers
                // return here without changes.
                int i = Array.IndexOf(ab.operations, tear);
                if (i < 0) return;
                // Builds a copy one element shorter; for example, [a, tear, c] becomes [a, c]. It
                // replaces the ability's array before OnTriggered reads it.
                var arr = new CharacterOperation[ab.operations.Length - 1];
                for (int a = 0, b = 0; a < ab.operations.Length; a++) if (a != i) arr[b++] = ab.operations[a];
                ab.operations = arr;
                if (_log++ < 10) D.Line("[WOLF] 捕食击杀的撕咬已移除（改由命中触发）");
            }
            catch (Exception e) { if (_err++ < 5) D.Err("[WOLF] 撕咬剔除异常: " + e.Message); }
        }

        // 撕咬 op：挂在「捕食击杀」OperationByTrigger 下、所装 Action 名带 "FollowingHit" 的那个（按角色缓存）。
        private static CharacterOperation FindTearOp(Character owner)
        {
            int key = owner.GetInstanceID();
            CharacterOperation cached;
            if (_tearOp.TryGetValue(key, out cached) && cached != null) return cached;
            // A miss is not cached, so each call for a character without the op searches again.
            // Inactive components are included.
            var runners = owner.GetComponentsInChildren<AbilityComponent>(true);
            for (int k = 0; k < runners.Length; k++)
            {
                if (runners[k] == null) continue;
                var ab = runners[k].ability as OperationByTrigger;
                if (ab == null || ab.operations == null || !IsPredationAbility(ab)) continue;
                for (int i = 0; i < ab.operations.Length; i++)
                {
                    var op = ab.operations[i];
                    var action = ActionOf(op);
                    if (action == null) continue;
                    var an = action.name;
                    if (!string.IsNullOrEmpty(an) && an.IndexOf("FollowingHit", StringComparison.OrdinalIgnoreCase) >= 0) { _tearOp[key] = op; return op; }
                }
            }
            return null;
        }

        // 取操作里装的 Action：找该类型上第一个 Action 类型的实例字段，按类型缓存。
        private static Action ActionOf(object op)
        {
            if (op == null) return null;
            Type t = op.GetType();
            FieldInfo f;
            if (!_actionField.TryGetValue(t, out f))
            {
                f = null;
                var fields = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // Only a field whose type is exactly Action matches; fields typed as subclasses
                // are ignored.
                for (int i = 0; i < fields.Length; i++) if (fields[i].FieldType == typeof(Action)) { f = fields[i]; break; }
                _actionField[t] = f;
            }
            if (f == null) return null;
            // A read failure returns null, and the caller skips that op.
            try { return f.GetValue(op) as Action; } catch { return null; }
        }

        // 「捕食击杀」OperationByTrigger：触发组件 = OnKilledComponent，其 _trigger（OnKilled）的 _attackKey 含 "Predation"。
        private static bool IsPredationAbility(OperationByTrigger ab)
        {
            try
            {
                object tc = ab.trigger;
                if (tc == null) return false;
                var tct = tc.GetType();
                // Requires an exact type match; subclasses of OnKilledComponent are rejected.
                if (tct != typeof(OnKilledComponent)) return false;
                if (_fInnerTrigger == null) _fInnerTrigger = FindField(tct, "_trigger");
                if (_fInnerTrigger == null) return false;
                object inner = _fInnerTrigger.GetValue(tc);
                if (inner is OnKilled ok)
                {
                    // _fAttackKey is non-null here, because the patches are applied only after it
                    // has been found.
                    var key = _fAttackKey.GetValue(ok) as string;
                    if (!string.IsNullOrEmpty(key) && key.IndexOf("Predation", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            }
            catch { }
            // Any exception during the reflection reads counts as not being a predation ability.
            return false;
        }

        // 武器名含 "WereWolf_4" = 形态4
        private static bool IsWerewolf4(Character c)
        {
            // A null playerComponents means a non-player; an exception while reading it also
            // returns false.
            try { if (c.playerComponents == null) return false; } catch { return false; }   // 只给玩家用（不影响怪物）
            var w = Dominator.CurrentWeapon(c);
            // Case-insensitive, unlike the thief checks; no weapon or an empty name gives false.
            if (w != null && !string.IsNullOrEmpty(w.name)) return w.name.IndexOf("WereWolf_4", StringComparison.OrdinalIgnoreCase) >= 0;
            return false;
        }

        /// <summary>
        /// Walks up the base types, because Type.GetField with NonPublic does not return private
        /// fields declared on a base class.
        /// </summary>
        private static FieldInfo FindField(Type t, string name)
        {
            while (t != null && t != typeof(object))
            {
                FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // Returns the first match, starting from the type closest to the runtime type.
                if (f != null) return f;
                t = t.BaseType;
            }
            return null;
        }
    }
}
