/*
 * Raises Thor gauge income for the Thor_4 form through two prefixes. Each is installed on its own,
 * so one can be patched when the other's members are missing. CreatePrefix rewrites TorrPassive's
 * private _income before CreateInstance runs, and RunPrefix rewrites AddGaugeValue's _amount
 * before Run applies it. Both identify the form through IsThor4, using the name of the GameObject
 * that holds the referenced gauge.
 */
using System;
using System.Reflection;
using UnityEngine;
using Characters.Abilities.Weapons.Torr;
using Characters.Operations.Gauge;
using HarmonyLib;

namespace ZalmeZo {
    // [玩法] 雷神（Thor_4）获得的雷霆之力独立提高到 4。
    //  - TorrPassive.CreateInstance 前缀：技能获得量 _income = 4；
    //  - AddGaugeValue.Run 前缀：替换获得的雷霆之力（原 2 → 4）。
    // 只在量表所在 GO 名为 Thor_4 时生效，Thor_2/Thor_3 与其它机制不受影响。
    internal static class Patch_Thor_GaugeIncome {
        private const int NewIncome = 4;      // 技能获得量（替换原 2）
        private const float NewSwapGain = 4f; // 替换获得量（原 2）

        private static FieldInfo _fIncome;    // TorrPassive.* → int _income
        private static FieldInfo _fGauge;     // TorrPassive.* → _gauge
        private static FieldInfo _fAmount;    // AddGaugeValue._amount
        private static FieldInfo _fGaugeWith; // AddGaugeValue._gaugeWithValue

        private static int _log, _warn;

        internal static void Install(Harmony h) {
            try {
                Type tp = typeof(TorrPassive);
                _fIncome = HarmonyLib.AccessTools.Field(tp, "_income");
                _fGauge = HarmonyLib.AccessTools.Field(tp, "_gauge");
                MethodInfo ci = HarmonyLib.AccessTools.Method(tp, "CreateInstance", new Type[] { typeof(Characters.Character) });
                MethodInfo ciPre = HarmonyLib.AccessTools.Method(typeof(Patch_Thor_GaugeIncome), "CreatePrefix", new Type[] { tp });
                // A missing member only skips this patch; the AddGaugeValue patch below is still
                // attempted.
                if (ci == null || ciPre == null || _fIncome == null || _fGauge == null) { D.Err("[THOR] 取不到 TorrPassive.CreateInstance/_income/_gauge —— 技能回力未修改"); }
                else { h.Patch(ci, prefix: new HarmonyMethod(ciPre)); D.Line("[THOR][PATCHED] TorrPassive::CreateInstance —— 雷神（Thor_4）技能获得雷霆之力 → " + NewIncome.ToString()); }

                Type ag = typeof(AddGaugeValue);
                _fAmount = HarmonyLib.AccessTools.Field(ag, "_amount");
                _fGaugeWith = HarmonyLib.AccessTools.Field(ag, "_gaugeWithValue");
                MethodInfo run = HarmonyLib.AccessTools.Method(ag, "Run", Type.EmptyTypes);
                MethodInfo runPre = HarmonyLib.AccessTools.Method(typeof(Patch_Thor_GaugeIncome), "RunPrefix", new Type[] { ag });
                if (run == null || runPre == null || _fAmount == null || _fGaugeWith == null) { D.Err("[THOR] 取不到 AddGaugeValue.Run/_amount —— 替换回力未修改"); }
                else { h.Patch(run, prefix: new HarmonyMethod(runPre)); D.Line("[THOR][PATCHED] AddGaugeValue::Run —— 雷神（Thor_4）替换获得雷霆之力 2 → " + NewSwapGain.ToString()); }
            } catch (Exception e) { D.Err("[THOR] GaugeIncome Install 异常：" + e.Message); }
        }

        private static bool IsThor4(string n) {
            if (string.IsNullOrEmpty(n)) return false;
            // Example: "Thor_4(Clone)" has 13 characters, and cutting the last 7 leaves "Thor_4".
            // The exact comparison afterwards rejects names such as "Thor_40".
            if (n.EndsWith("(Clone)", StringComparison.Ordinal)) n = n.Substring(0, n.Length - 7).Trim();
            return n.Equals("Thor_4", StringComparison.Ordinal);
        }

        private static void CreatePrefix(TorrPassive __instance) {
            try {
                if ((object)__instance == null) return;
                // The gauge is read as a Component so that its GameObject name can be checked. A
                // value that is not a Component yields null and the method exits.
                Component g = _fGauge.GetValue(__instance) as Component; // _gauge 所在 GO 名即 Thor 变体
                if ((UnityEngine.Object)g == null || (UnityEngine.Object)g.gameObject == null) return;
                string n = g.gameObject.name;
                if (!IsThor4(n)) return;
                // The unboxing cast requires _income to be an int.
                int old = (int)_fIncome.GetValue(__instance);
                // When an earlier call has already set 4, the method exits without rewriting or
                // logging.
                if (old == NewIncome) return;
                _fIncome.SetValue(__instance, (object)NewIncome);
                if (_log++ < 6) D.Line("[THOR] 技能获得雷霆之力 " + old.ToString() + " → " + NewIncome.ToString() + "（" + n + "）");
            } catch (Exception e) { if (_warn++ < 3) D.Warn("[THOR] GaugeIncome.Create 异常：" + e.Message); }
        }

        private static void RunPrefix(AddGaugeValue __instance) {
            try {
                if ((UnityEngine.Object)__instance == null) return;
                float amount = (float)_fAmount.GetValue(__instance);
                // Only amounts between 1.5 and 2.5 are handled. Once an instance has been changed
                // to 4, later Runs on it fall outside this window and return early, so the
                // increase never compounds.
                if (amount < 1.5f || amount > 2.5f) return; // 只处理原本 2 的替换回力
                Component g = _fGaugeWith.GetValue(__instance) as Component;
                if ((UnityEngine.Object)g == null || (UnityEngine.Object)g.gameObject == null) return;
                string n = g.gameObject.name;
                if (!IsThor4(n)) return;
                // The field is written on the AddGaugeValue object itself, so the new amount stays
                // for all later Runs of that instance.
                _fAmount.SetValue(__instance, (object)NewSwapGain);
                // This log shares the _log counter with CreatePrefix, so the cap of 10 counts
                // lines from both prefixes.
                if (_log++ < 10) D.Line("[THOR] 替换获得雷霆之力 " + ((int)amount).ToString() + " → " + NewSwapGain.ToString() + "（" + n + "）");
            } catch (Exception e) { if (_warn++ < 3) D.Warn("[THOR] GaugeIncome.Run 异常：" + e.Message); }
        }
    }
}
