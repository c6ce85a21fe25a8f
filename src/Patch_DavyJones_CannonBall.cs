using System.Collections.Generic;
using System.Reflection;
using Characters;
using Characters.Abilities.Weapons.DavyJones;
using Characters.Actions;
using Characters.Operations.Customs.DavyJones;
using HarmonyLib;
using UnityEngine;

namespace ZalmeZo
{
    // ======================================================================
    // 特殊炮弹装填（DavyJones）
    //
    // 1. DavyJonesPassive::Push(CannonBallType,int) 前缀：特殊炮弹（类型 ≥ 2）
    //    装填 1 发时改为 2 发。
    // 2. ChainAction::TryStart 后缀：技能动作起手成功时，立即按动作内的
    //    PushCannonBall 装填 2 发特殊炮弹，并记下该操作。
    // 3. PushCannonBall::Run 前缀：起手已装填过则跳过；否则原地装填 2 发。
    // ======================================================================
    internal static class Patch_DavyJones_CannonBall
    {
        /// <summary>
        /// Special types are those whose value is 2 or more. Only a push of exactly 1 is raised to
        /// this count.
        /// </summary>
        private const int SpecialPushCount = 2;
        private static FieldInfo _fType;
        private static FieldInfo _fCount;
        private static FieldInfo _fPassive;

        internal static void Install(Harmony h)
        {
            try
            {
                System.Type tPassive = AccessTools.TypeByName("Characters.Abilities.Weapons.DavyJones.DavyJonesPassive");
                System.Type tCannon = AccessTools.TypeByName("Characters.Abilities.Weapons.DavyJones.CannonBallType");
                System.Type tOp = typeof(PushCannonBall);
                MethodInfo mPush = (tPassive != null && tCannon != null)
                    ? AccessTools.Method(tPassive, "Push", new[] { tCannon, typeof(int) })
                    : null;
                MethodInfo mRun = AccessTools.Method(tOp, "Run", new[] { typeof(Character) });
                MethodInfo mTryStart = AccessTools.Method(typeof(ChainAction), "TryStart");
                MethodInfo mPushPre = AccessTools.Method(typeof(Patch_DavyJones_CannonBall), "PushPrefix",
                                                         new[] { tCannon, typeof(int).MakeByRefType() });
                MethodInfo mRunPre = AccessTools.Method(typeof(Patch_DavyJones_CannonBall), "RunPrefix",
                                                        new[] { tOp });
                MethodInfo mTryPost = AccessTools.Method(typeof(Patch_DavyJones_CannonBall), "TryStartPostfix",
                                                         new[] { typeof(Action), typeof(bool) });

                // The two parts install independently. A missing Push still lets the start-up
                // loading install.
                if (mPush == null || mPushPre == null)
                {
                    D.Err("[DAVY] 找不到 DavyJonesPassive::Push(CannonBallType,int) —— 技能装填发数未安装");
                }
                else
                {
                    h.Patch(mPush, prefix: new HarmonyMethod(mPushPre));
                    D.Line("[DAVY][PATCHED] DavyJonesPassive::Push(CannonBallType,int)（技能装填特殊炮弹 1 → 2）");
                }

                if (mRun == null || mRunPre == null || mTryStart == null || mTryPost == null)
                {
                    D.Err("[DAVY] 找不到 PushCannonBall::Run / ChainAction::TryStart —— 起手装填未安装");
                    return;
                }
                // If any of these is null, both prefixes fall back to the game's own behaviour.
                _fType = AccessTools.Field(tOp, "_type");
                _fCount = AccessTools.Field(tOp, "_count");
                _fPassive = AccessTools.Field(tOp, "_passive");
                h.Patch(mRun, prefix: new HarmonyMethod(mRunPre));
                D.Line("[DAVY][PATCHED] PushCannonBall::Run（起手已装填时跳过原地装填）");
                h.Patch(mTryStart, postfix: new HarmonyMethod(mTryPost));
                D.Line("[DAVY][PATCHED] ChainAction::TryStart（技能起手即装填，疾驰打断也不丢弹）");
            }
            catch (System.Exception ex)
            {
                D.Err("[DAVY] 安装失败: " + ex);
            }
        }

        private static void PushPrefix(CannonBallType cannon, ref int count)
        {
            try
            {
                // Only a special push of 1 changes. Type 3 with count 1 becomes 2; type 3 with
                // count 2, or type 1 with count 1, passes through. The direct Push calls below
                // pass 2, so this prefix leaves them alone.
                if (count != 1) return;
                if ((int)cannon < 2) return;
                count = SpecialPushCount;
                if (D.Once("davy_push2"))
                    D.Line("[DAVY] 技能装填：特殊炮弹 " + (int)cannon + " → " + SpecialPushCount + " 发");
            }
            catch (System.Exception ex)
            {
                if (D.Once("davy_push_err")) D.Err("[DAVY] Push 前缀异常：" + ex.Message);
            }
        }

        private static PushCannonBall FindOp(Action act)
        {
            // Hits and misses are both cached by action id, so the child search runs once per
            // action.
            int id = act.GetInstanceID();
            PushCannonBall cached;
            if (_opOf.TryGetValue(id, out cached)) return cached;
            if (_noOp.Contains(id)) return null;

            PushCannonBall found = null;
            try
            {
                // Inactive children are included. The first non-null op is used, so an action with
                // several PushCannonBall is judged by the first alone.
                PushCannonBall[] ops = act.GetComponentsInChildren<PushCannonBall>(true);
                if (ops != null)
                {
                    for (int i = 0; i < ops.Length; i++)
                    {
                        if (ops[i] != null)
                        {
                            found = ops[i];
                            break;
                        }
                    }
                }
            }
            catch (System.Exception) { }

            // The two caches are cleared together once they pass 512 entries combined, and later
            // lookups rebuild them.
            if (_opOf.Count + _noOp.Count > 512)
            {
                _opOf.Clear();
                _noOp.Clear();
            }
            if (found == null) _noOp.Add(id);
            else _opOf[id] = found;
            return found;
        }

        private static void TryStartPostfix(Action __instance, bool __result)
        {
            try
            {
                // Only a successful start of a skill action loads. Failed starts and other action
                // types do nothing.
                if (!__result || __instance == null) return;
                if (__instance.type != Action.Type.Skill) return;
                if (_fType == null || _fCount == null || _fPassive == null) return;

                PushCannonBall op = FindOp(__instance);
                if (op == null) return;
                object typeObj = _fType.GetValue(op);
                if (typeObj == null) return;
                int type = System.Convert.ToInt32(typeObj);
                int opCount = System.Convert.ToInt32(_fCount.GetValue(op));
                // Same filter as the Run prefix: a special type pushed with count 1.
                if (type < 2 || opCount != 1) return;

                var passive = _fPassive.GetValue(op) as DavyJonesPassiveComponent;
                if (passive == null) return;
                // The balls are loaded at start, so a dash that cuts the skill short no longer
                // loses them.
                passive.Push((CannonBallType)typeObj, SpecialPushCount);

                if (_preloaded.Count > 256) _preloaded.Clear();
                // The mark tells the Run prefix to skip this op's own push, so the balls are not
                // loaded a second time.
                _preloaded.Add(op.GetInstanceID());
                if (_loggedAct.Count > 256) _loggedAct.Clear();
                // Logged once per action id.
                if (_loggedAct.Add(__instance.GetInstanceID()))
                    D.Line("[DAVY] 技能起手即装填 " + SpecialPushCount + " 发特殊炮弹（" +
                           __instance.gameObject.name + " type=" + type + "）");
            }
            catch (System.Exception ex)
            {
                if (D.Once("davy_pre_err")) D.Err("[DAVY] 起手装填异常：" + ex.Message);
            }
        }

        private static bool RunPrefix(PushCannonBall __instance)
        {
            try
            {
                if (__instance == null || _fType == null || _fCount == null || _fPassive == null) return true;
                object typeObj = _fType.GetValue(__instance);
                if (typeObj == null) return true;
                if (System.Convert.ToInt32(typeObj) < 2) return true;
                if (System.Convert.ToInt32(_fCount.GetValue(__instance)) != 1) return true;

                // Remove consumes the mark. One start-up load skips exactly one Run, and a later
                // Run without a new start loads by itself.
                if (_preloaded.Remove(__instance.GetInstanceID()))
                {
                    if (D.Once("davy_op_skip")) D.Line("[DAVY] 动作内的装填操作已跳过（起手时已装填）");
                    return false;
                }

                var passive = _fPassive.GetValue(__instance) as DavyJonesPassiveComponent;
                if (passive == null) return true;
                // Run was reached without a marked start, so 2 are loaded here, and false keeps
                // the original Run from pushing as well.
                passive.Push((CannonBallType)typeObj, SpecialPushCount);
                if (D.Once("davy_op_fallback"))
                    D.Line("[DAVY] 原地兜底装填 " + SpecialPushCount + " 发（未经过技能起手）");
                return false;
            }
            catch (System.Exception ex)
            {
                if (D.Once("davy_run_err")) D.Err("[DAVY] 装填操作前缀异常：" + ex.Message);
                // On error the original Run still executes.
                return true;
            }
        }

        private static readonly Dictionary<int, PushCannonBall> _opOf = new Dictionary<int, PushCannonBall>();
        private static readonly HashSet<int> _noOp = new HashSet<int>();
        private static readonly HashSet<int> _preloaded = new HashSet<int>();
        private static readonly HashSet<int> _loggedAct = new HashSet<int>();
    }
}
