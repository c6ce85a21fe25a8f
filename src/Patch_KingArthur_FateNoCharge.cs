/*
 * Makes a tap on the SwordOfFate_2 charge action release the fully charged result. After each
 * ChargeAction wakes, the postfix checks the action's transform and its ancestors for that name
 * and, on a match, points the private _earlyFinish field at the same object held in _finish.
 * Install resolves both fields first and patches nothing if either is missing, so the postfix uses
 * them without null checks.
 */
using System;
using System.Reflection;
using Characters.Actions;
using HarmonyLib;
using UnityEngine;

namespace ZalmeZo
{
    // 亚瑟王「命运之剑」SwordOfFate_2：不用蓄力，点按直接打出强化版。
    //
    // 改写点：ChargeAction::Awake 的 Postfix（同斗战胜佛 SMK4 的做法）。
    // 对祖先链上名字含 "SwordOfFate_2" 的 ChargeAction，把私有字段 _earlyFinish 覆盖成 _finish，
    // 提前松手（点按）时施放的也是蓄满版本的结算动作。反射不到相关字段时不做任何改写。
    internal static class Patch_KingArthur_FateNoCharge
    {
        private static FieldInfo _fEarly, _fFinish;

        internal static void Install(Harmony h)
        {
            try
            {
                var mAwake = AccessTools.Method(typeof(ChargeAction), "Awake");
                var pPost = AccessTools.Method(typeof(Patch_KingArthur_FateNoCharge), nameof(Postfix));
                _fEarly = AccessTools.Field(typeof(ChargeAction), "_earlyFinish");
                _fFinish = AccessTools.Field(typeof(ChargeAction), "_finish");
                if (mAwake == null || pPost == null || _fEarly == null || _fFinish == null)
                {
                    D.Err("[KA-FATE] 找不到 ChargeAction::Awake 或 _earlyFinish/_finish —— 命运之剑免蓄力未安装");
                    return;
                }
                h.Patch(mAwake, postfix: new HarmonyMethod(pPost));
                D.Line("[KA-FATE][PATCHED] ChargeAction::Awake（命运之剑 SwordOfFate_2：点按即强化版）");
            }
            catch (Exception e) { D.Err("[KA-FATE] Install 异常: " + e); }
        }

        private static void Postfix(ChargeAction __instance)
        {
            if (__instance == null) return;
            try
            {
                // 识别 SwordOfFate_2：自身或往上最多 11 层祖先的名字含 "SwordOfFate_2"。
                var t = __instance.transform;
                bool isFate = false;
                // i runs from 0 to 11, so the action itself plus eleven ancestors are checked,
                // ignoring case; the walk stops early at the root.
                for (int i = 0; t != null && i < 12; i++, t = t.parent)
                {
                    if (t.name.IndexOf("SwordOfFate_2", StringComparison.OrdinalIgnoreCase) >= 0) { isFate = true; break; }
                }
                if (!isFate) return;
                var finish = _fFinish.GetValue(__instance);
                var early = _fEarly.GetValue(__instance);
                // 任一动作缺失或已是同一对象时不改（重复执行也无副作用）。
                if (finish == null || early == null || (object)finish == (object)early) return;
                // Only the early-release reference is replaced; _finish itself keeps its value.
                _fEarly.SetValue(__instance, finish);
                // Keyed by instance id, so each action logs this once.
                if (D.Once("ka_fate_" + __instance.GetInstanceID())) D.Line("[KA-FATE] 命运之剑已改「点按即强化」：" + __instance.name);
            }
            catch (Exception e) { if (D.Once("ka_fate_err")) D.Err("[KA-FATE] 异常：" + e.Message); }
        }
    }
}
