/*
 * Hooks ChargeAction.Awake so that, for a charge action under a StoneMonkey_4 hierarchy whose
 * _charged is still null, the private _earlyFinish field is set to the same object as _finish.
 * Install patches Awake with Postfix, and the postfix resolves the three private fields lazily on
 * the first matching instance. If those fields can't be found, the instance is left as it was.
 */
using System;
using System.Reflection;
using Characters;
using Characters.Actions;
using HarmonyLib;
using UnityEngine;

namespace ZalmeZo
{
    // 斗战胜佛蓄力技「松手即强化版」。
    //
    // 改写点：ChargeAction::Awake 的 Postfix。对祖先链上名字含 "StoneMonkey_4" 的 ChargeAction，
    // 若 _charged 尚未赋值，则把私有字段 _earlyFinish 覆盖成 _finish，
    // 使提前松手时施放的也是蓄满版本的结算动作。
    // 反射不到相关字段时不做任何改写。
    internal static class Patch_StoneMonkey4_NoCharge
    {
        /// <summary>
        /// These are resolved together on the first matching instance, and a null _fCharged means
        /// they have not been looked up yet.
        /// </summary>
        private static FieldInfo _fCharged, _fEarly, _fFinish;

        /// <summary>
        /// Patches only when both Awake and Postfix are found; otherwise it logs and returns.
        /// </summary>
        internal static void Install(Harmony h)
        {
            try
            {
                var mAwake = AccessTools.Method(typeof(ChargeAction), "Awake");
                if (mAwake == null) { D.Err("[SMK4] 找不到 ChargeAction::Awake —— 取消蓄力未安装"); return; }
                var pPost = AccessTools.Method(typeof(Patch_StoneMonkey4_NoCharge), nameof(Postfix));
                if (pPost == null) { D.Err("[SMK4] 找不到 Postfix —— 取消蓄力未安装"); return; }
                h.Patch(mAwake, postfix: new HarmonyMethod(pPost));
                D.Line("[SMK4][PATCHED] ChargeAction::Awake（斗战胜佛蓄力技：松手即强化版）");
            }
            catch (Exception e) { D.Err("[SMK4] 安装失败: " + e); }
        }

        private static void Postfix(ChargeAction __instance)
        {
            if (__instance == null) return;
            try
            {
                // 识别 4 号 ChargeAction：祖先链上有名字含 "StoneMonkey_4"。
                var t = __instance.transform;
                bool isS = false;
                // Walks from the action's own transform up through at most 12 levels, matching
                // "StoneMonkey_4" regardless of case.
                for (int i = 0; t != null && i < 12; i++, t = t.parent)
                {
                    if (t.name.IndexOf("StoneMonkey_4", StringComparison.OrdinalIgnoreCase) >= 0) { isS = true; break; }
                }
                if (!isS) return;
                if (_fCharged == null)
                {
                    _fCharged = AccessTools.Field(typeof(ChargeAction), "_charged");
                    _fEarly   = AccessTools.Field(typeof(ChargeAction), "_earlyFinish");
                    _fFinish  = AccessTools.Field(typeof(ChargeAction), "_finish");
                    // 反射失败 — 视为接口变动，绝不静默改写。
                    if (_fCharged == null || _fEarly == null || _fFinish == null) { D.Err("[SMK4] 反射不到 _charged/_earlyFinish/_finish —— 改写失败"); return; }
                }
                // Any non-null _charged leaves this instance unchanged.
                if (_fCharged.GetValue(__instance) != null) return;        // _charged 已赋值 —— 不改
                var finish = _fFinish.GetValue(__instance);
                var early  = _fEarly.GetValue(__instance);
                // Skips the change when either value is missing or both already hold the same
                // object, so running it again rewrites nothing.
                if (finish == null || early == null || (object)finish == (object)early) return;
                _fEarly.SetValue(__instance, finish);
                if (D.Once("smk4_nofinish_" + __instance.GetInstanceID())) D.Line("[SMK4] 蓄力技已改「松手即强化」：" + __instance.name);
            }
            catch (Exception e) { if (D.Once("smk4_err")) D.Err("[SMK4] 异常：" + e.Message); }
        }
    }
}
