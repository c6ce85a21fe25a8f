/*
 * Shortens the Paranoia upgrade's spawn interval by writing its private _interval field through
 * reflection in a prefix on UpgradeObject.Attach. Install looks up the field once and patches only
 * when the field, the method and the prefix are all found. Every attach of an upgrade whose name
 * contains Paranoia writes the value again, so the change holds across re-equips. Other upgrades
 * pass through the same prefix untouched.
 */
using System;
using System.Reflection;
using Characters;
using Characters.Abilities;
using Characters.Abilities.Upgrades;
using Characters.Gear.Upgrades;
using HarmonyLib;

namespace ZalmeZo
{
    /// <summary>
    /// 改造·偏执（Paranoia）：荆棘丛生成间隔 5 秒 → 3 秒（Paranoia._interval）。
    /// 荆棘丛只伤敌人由 Patch_AbsoluteRule_ThornsBlock 负责。
    /// 安装方式：Prefix 加在 UpgradeObject::Attach 上，每次 Attach 前都把间隔设回目标值。
    /// </summary>
    internal static class UpgradeParanoiaMod
    {
        internal const float Interval = 3f;

        private static FieldInfo _fInterval;
        private static bool _logged;
        private static int _err;

        internal static void Install(Harmony h)
        {
            try
            {
                // Cached because Prefix writes it on every matching attach. If the lookup fails,
                // Prefix is never attached.
                _fInterval = AccessTools.Field(typeof(Paranoia), "_interval");
                var mAttach = AccessTools.Method(typeof(UpgradeObject), "Attach", new[] { typeof(Character) });
                var pre = typeof(UpgradeParanoiaMod).GetMethod("Prefix", BindingFlags.Static | BindingFlags.NonPublic);
                if (mAttach == null || pre == null || _fInterval == null)
                {
                    D.Err("[PARANOIA] 缺件 —— 偏执改造未安装（m=" + (mAttach != null) + ", pre=" + (pre != null)
                        + ", interval=" + (_fInterval != null) + "）");
                    return;
                }
                h.Patch(mAttach, prefix: new HarmonyMethod(pre));
                D.Line("[PATCHED] UpgradeObject::Attach —— 偏执：荆棘丛生成间隔 5 秒 → " + Interval + " 秒");
            }
            catch (Exception e) { D.Err("[PARANOIA] 安装失败：" + e); }
        }

        private static void Prefix(UpgradeObject __instance)
        {
            try
            {
                if (__instance == null) return;
                string n = __instance.name;
                if (string.IsNullOrEmpty(n) || n.IndexOf("Paranoia", StringComparison.Ordinal) < 0) return;
                int c = 0;
                // Inactive children are included, so every Paranoia ability under the upgrade is
                // rewritten, and c counts them for the log.
                foreach (AbilityComponent comp in __instance.GetComponentsInChildren<AbilityComponent>(true))
                {
                    if (comp == null) continue;
                    // The as-cast skips any other ability type under the same upgrade.
                    Paranoia pa = comp.ability as Paranoia;
                    if (pa == null) continue;
                    // Interval 是 float 常量，装箱后和字段类型一致
                    _fInterval.SetValue(pa, Interval);
                    c++;
                }
                // Only the first matching attach logs, whether or not an ability was found.
                if (!_logged)
                {
                    _logged = true;
                    if (c > 0) D.Line("[PARANOIA] 偏执已改造：" + c + " 个荆棘丛能力 生成间隔 → " + Interval + " 秒（荆棘只伤敌人）");
                    else D.Err("[PARANOIA] 没找到荆棘丛能力 —— 生成间隔可能未改");
                }
            }
            catch (Exception e)
            {
                if (_err++ < 3) D.Err("[PARANOIA] Prefix 异常：" + e.Message);
            }
        }
    }
}
