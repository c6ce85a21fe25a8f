/*
 * Raises the mana gauge maximum, and the starting value when that field can be found, for Wizard_3
 * and Wizard_4 weapons. Install patches ValueGauge.Awake with AwakePrefix through Harmony, so each
 * matching gauge is adjusted before its own Awake runs.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Characters.Gear.Weapons.Gauges;

namespace ZalmeZo
{
    internal static class Patch_Sage_ManaCap
    {
        // 贤者与大魔法师的魔力上限都提到 200
        internal const float SageMax = 200f;
        /// <summary>
        /// Both targets are equal at present, so tgt comes out as 200 whichever tier matches.
        /// </summary>
        internal const float ArchMax = 200f;

        private static FieldInfo _fInit;
        private static int _log, _warn;

        internal static void Install(Harmony h)
        {
            try
            {
                var t = typeof(ValueGauge);
                var mAwake = AccessTools.Method(t, "Awake", Type.EmptyTypes);
                var pAwake = AccessTools.Method(typeof(Patch_Sage_ManaCap), nameof(AwakePrefix), new[] { typeof(ValueGauge) });
                if (mAwake == null || pAwake == null) { D.Err("[SAGE] 找不到 ValueGauge.Awake —— 魔力上限未修改"); return; }
                // Optional: when it is missing, only maxValue is changed and AwakePrefix skips the
                // starting-value write.
                _fInit = AccessTools.Field(t, "_initialValue");  // 起手值
                if (_fInit == null) D.Warn("[SAGE] 找不到 ValueGauge._initialValue（只改上限，进门仍 150 起手）");
                h.Patch(mAwake, prefix: new HarmonyMethod(pAwake));
            }
            catch (Exception e) { D.Err("[SAGE] ManaCap Install 异常：" + e.Message); }
        }

        /// <summary>
        /// Awake 之前把 maxValue 与 _initialValue 改为目标值。
        /// 匹配对象名含 Wizard_4（贤者）或 Wizard_3（大魔法师）的计量条，名字含 Polymorph 的变身武器除外。
        /// </summary>
        private static void AwakePrefix(ValueGauge __instance)
        {
            try
            {
                if (__instance == null) return;
                var go = __instance.gameObject;
                string path = go.name;
                if (string.IsNullOrEmpty(path)) return;
                // If a name contains both tags, the Wizard_4 branch wins through sg in the ternary
                // below.
                bool sg = path.IndexOf("Wizard_4", StringComparison.Ordinal) >= 0;
                bool ar = path.IndexOf("Wizard_3", StringComparison.Ordinal) >= 0;
                if (!sg && !ar) return;
                if (path.IndexOf("Polymorph", StringComparison.Ordinal) >= 0) return;
                float tgt = sg ? SageMax : ArchMax;
                float curM = __instance.maxValue;
                // The half-unit tolerance treats a gauge already at 199.5 or more as done, so
                // repeated Awake calls don't write it again.
                if (curM >= tgt - 0.5f) return;   // 已是目标规格, 避免重复
                __instance.maxValue = tgt;
                if (_fInit != null) _fInit.SetValue(__instance, tgt);
                if (_log++ < 4)
                    D.Line("[SAGE] 魔力上限 → " + tgt.ToString("0") + "（" + (sg ? "贤者" : "大魔法师") + "：" + path + "，原 " + curM.ToString("0") + "）");
            }
            catch (Exception e) { if (_warn++ < 3) D.Warn("[SAGE] ManaCap 异常：" + e.Message); }
        }
    }
}
