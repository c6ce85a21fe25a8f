/*
 * Adds magic damage to the Doomsday instance's running _stackedDamage total by prefixing
 * OnOwnerGaveDamage. The prefix reads the hit's Damage and dealt amount from the argument array.
 * For magic hits only, it adds the dealt amount to the private field and clamps the sum to the
 * ability's _maxBaseDamage when that value is positive. Non-magic hits are left to the original
 * method, which runs after the prefix in every case because the prefix returns void.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Characters;
using Instance = Characters.Abilities.Customs.Doomsday.Instance;

namespace ZalmeZo
{
    // ============================================================
    // 末日：物理 + 魔法伤害都计入累计池
    //
    // Instance.OnOwnerGaveDamage 原本只累计物理伤害；
    // 前缀把魔法伤害（arg[3]）也加到 Instance._stackedDamage 里，
    // 并钳到 Doomsday._maxBaseDamage。
    // ============================================================
    internal static class Patch_Doomsday_Accumulation
    {
        internal static void Install(Harmony h)
        {
            var t = typeof(Instance);
            var target = AccessTools.Method(t, "OnOwnerGaveDamage", new Type[]
            {
                typeof(ITarget),
                typeof(Damage).MakeByRefType(),
                typeof(Damage).MakeByRefType(),
                typeof(double)
            }, null);
            // Bound with an object[] parameter so Harmony supplies the four original arguments in
            // order: target, two by-ref Damage values, and the dealt amount as a double.
            var prefix = AccessTools.Method(typeof(Patch_Doomsday_Accumulation), nameof(Prefix), new Type[] { t, typeof(object[]) }, null);
            if (target == null || prefix == null)
            {
                D.Err("[DOOM] Doomsday+Instance::OnOwnerGaveDamage 未找到（target=" + (target != null) + " prefix=" + (prefix != null) + "）→ 物理+魔法双计入未生效");
                return;
            }
            h.Patch(target, prefix: new HarmonyMethod(prefix));
            D.Line("[DOOM][PATCHED] Doomsday+Instance::OnOwnerGaveDamage（物理 + 魔法伤害都计入累计池）");
        }

        // 钩在原方法之前，只追加魔法伤害的累计，不改其它逻辑
        private static void Prefix(Instance __instance, object[] __args)
        {
            try
            {
                // Unlike the daggers and circlet patches, a null Enabled setting disables this
                // one.
                if (GearMod.Enabled == null || !GearMod.Enabled.Value) return;
                if (__instance == null || __args == null || __args.Length < 4) return;
                var target = __args[0] as ITarget;
                if (target == null || target.character == null) return;

                // Index 2 is the second Damage argument; only its attribute is read, to tell magic
                // hits from the rest.
                var dmg = (Damage)__args[2];
                if (dmg.attribute != Damage.Attribute.Magic) return; // 物理由原方法自己计算，避免双算

                double damage = Convert.ToDouble(__args[3]);
                if (damage <= 0) return;

                if (_stackedField == null) _stackedField = AccessTools.Field(__instance.GetType(), "_stackedDamage");
                if (_stackedField == null) return;
                // A null field value counts as 0 before this hit's amount is added.
                double stacked = Convert.ToDouble(_stackedField.GetValue(__instance) ?? 0.0) + damage;

                // 钳位：累计不超过「最大基础伤害」
                if (_maxField == null) _maxField = AccessTools.Field(typeof(Characters.Abilities.Customs.Doomsday), "_maxBaseDamage");
                if (_maxField != null && __instance.ability != null)
                {
                    double max;
                    // A max that cannot be read becomes 0, and any max of 0 or less applies no
                    // clamp at all.
                    try { max = Convert.ToDouble(_maxField.GetValue(__instance.ability)); }
                    catch { max = 0d; }
                    // Example: a stored 300 plus a 120 magic hit gives 420; with _maxBaseDamage
                    // 400, the value written back is 400.
                    if (max > 0 && stacked > max) stacked = max;
                }

                // The original method then runs with this larger total already stored in the
                // field.
                _stackedField.SetValue(__instance, stacked);

                // 日志前 10 条 + 每 100 条一条
                _adds++;
                if (_adds <= 10 || (_adds % 100) == 0)
                    D.Line("[DOOM] 魔法伤害 " + damage.ToString("0.#") + " 计入累计池 -> " + stacked.ToString("0.#") + "（第 " + _adds + " 次）");
            }
            catch (Exception e) { D.Warn("[DOOM] Prefix 异常: " + e.Message); }
        }

        /// <summary>
        /// Cached on first use; _stackedDamage is resolved from the runtime type of the first
        /// instance seen, while _maxBaseDamage is resolved on the Doomsday type.
        /// </summary>
        private static FieldInfo _stackedField;
        private static FieldInfo _maxField;
        private static int _adds;
    }
}
