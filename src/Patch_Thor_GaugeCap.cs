/*
 * Raises the maximum of value gauges whose GameObject names start with Thor_2, Thor_3 or Thor_4 to
 * a fixed cap for that form. Install patches ValueGauge.Awake with AwakePrefix and resolves the
 * private initial-value field. AwakePrefix picks the cap from the name prefix and sets maxValue,
 * and also the initial value when that field was found.
 */
using System;
using System.Reflection;
using UnityEngine;
using Characters.Gear.Weapons.Gauges;
using HarmonyLib;

namespace ZalmeZo {
    // [玩法] 雷霆之力上限按形态设定：
    // 实现为 ValueGauge.Awake 前缀：名字 Thor_2/3/4 → 9/12/12（老战士 9 / 族长 12 / 雷神 12）。
    internal static class Patch_Thor_GaugeCap {
        private const float CapThor2 = 9f;
        private const float CapThor3 = 12f;
        private const float CapThor4 = 12f;

        private static FieldInfo _fInit; // ValueGauge._initialValue
        private static int _log, _warn;

        internal static void Install(Harmony h) {
            try {
                Type gaugeT = typeof(ValueGauge);
                MethodInfo awake = HarmonyLib.AccessTools.Method(gaugeT, "Awake", Type.EmptyTypes);
                MethodInfo awakePre = HarmonyLib.AccessTools.Method(typeof(Patch_Thor_GaugeCap), "AwakePrefix", new Type[] { typeof(ValueGauge) });
                // Without Awake there is nothing to patch, so the method returns before looking up
                // _initialValue.
                if (awake == null || awakePre == null) { D.Err("[THOR] 找不到 ValueGauge.Awake —— 雷霆之力上限未修改"); return; }
                _fInit = HarmonyLib.AccessTools.Field(gaugeT, "_initialValue");
                // This field is optional. If it is missing, only maxValue is raised.
                if (_fInit == null) D.Warn("[THOR] 找不到 ValueGauge._initialValue（只改上限，出门不满条）");
                h.Patch(awake, prefix: new HarmonyMethod(awakePre));
                D.Line("[THOR][PATCHED] ValueGauge::Awake —— 雷霆之力上限：维京老战士 9 / 族长 12 / 雷神 12");
            } catch (Exception e) { D.Err("[THOR] GaugeCap Install 异常：" + e.Message); }
        }

        // Awake 前缀
        private static void AwakePrefix(ValueGauge __instance) {
            try {
                if ((UnityEngine.Object)__instance == null) return;
                string name = __instance.gameObject.name;
                if (string.IsNullOrEmpty(name)) return;
                // Matching by prefix means names with a suffix such as "(Clone)" still qualify.
                if (!name.StartsWith("Thor", StringComparison.Ordinal)) return;
                float cap;
                if (name.StartsWith("Thor_4", StringComparison.Ordinal)) cap = CapThor4;
                else if (name.StartsWith("Thor_3", StringComparison.Ordinal)) cap = CapThor3;
                else if (name.StartsWith("Thor_2", StringComparison.Ordinal)) cap = CapThor2;
                else return;
                // Example: with a cap of 12, a maxValue of 11.5 or more is left alone, while 9 is
                // raised to 12. A gauge is never lowered.
                if (__instance.maxValue >= cap - 0.5f) return; // 已达标
                float old = __instance.maxValue;
                __instance.maxValue = cap;
                if (_fInit != null) _fInit.SetValue(__instance, (object)cap);
                if (_log++ < 6) D.Line("[THOR] 雷霆之力上限 " + ((int)old).ToString() + " → " + ((int)cap).ToString() + "（" + name + "）");
            } catch (Exception e) { if (_warn++ < 3) D.Warn("[THOR] GaugeCap 异常：" + e.Message); }
        }
    }
}
