/*
 * Reworks the Aging upgrade in two places. A prefix on UpgradeObject.Attach empties the upgrade's
 * stat tables before it is attached, and a prefix on Health.TakeDamage scales damage for the
 * holder. Holding is not tracked here: DamagePrefix reads UpgradeAgingTime.Owner, which that class
 * sets and clears each frame, so the damage change follows equip and unequip with no state of its
 * own. ClearStats is shared with the BoneShield change, which runs the same emptying on its own
 * upgrade.
 */
using System;
using System.Reflection;
using Characters;
using Characters.Abilities;
using Characters.Gear.Upgrades;
using HarmonyLib;

namespace ZalmeZo
{
    /// <summary>
    /// 改造·衰老（Aging）：
    ///   1. 原效果取消：Attach 前清空能力上名为 _stat / _statValues 的 Stat.Values
    ///   2. 持有期间 玩家造成与受到的伤害各 ×1.5（Health.TakeDamage 前缀，percentMultiplier 独立乘区）
    ///   3. 时间流速由 UpgradeAgingTime 负责（每秒 -1%，最多 -50%，到顶归零重新累计）
    /// 卸下即恢复：持有状态由 UpgradeAgingTime 每帧判定，卸下后伤害倍率与时间流速都不再生效。
    /// </summary>
    internal static class UpgradeAgingMod
    {
        /// <summary>
        /// Applied to percentMultiplier, so a 100-damage hit with no other change becomes 150.
        /// </summary>
        internal const double DamageMultiplier = 1.5;
        /// <summary>
        /// Display text only, written by hand to match DamageMultiplier.
        /// </summary>
        internal const string DamageText = "50%";

        private static bool _logged;
        private static int _err;

        internal static void Install(Harmony h)
        {
            try
            {
                var mAttach = AccessTools.Method(typeof(UpgradeObject), "Attach", new[] { typeof(Character) });
                var pre = typeof(UpgradeAgingMod).GetMethod("Prefix", BindingFlags.Static | BindingFlags.NonPublic);
                // TakeDamage is found by its (ref Damage, ref double) signature. MakeByRefType is
                // needed so the lookup matches the ref parameters.
                var mTake = AccessTools.Method(typeof(Health), "TakeDamage", new[] { typeof(Damage).MakeByRefType(), typeof(double).MakeByRefType() });
                var preTake = typeof(UpgradeAgingMod).GetMethod("DamagePrefix", BindingFlags.Static | BindingFlags.NonPublic);
                if (mAttach == null || pre == null || mTake == null || preTake == null)
                {
                    D.Err("[AGING] 缺件 —— 衰老改造未安装（m=" + (mAttach != null) + ", pre=" + (pre != null)
                        + ", take=" + (mTake != null) + ", preTake=" + (preTake != null) + "）");
                    return;
                }
                h.Patch(mAttach, prefix: new HarmonyMethod(pre));
                D.Line("[PATCHED] UpgradeObject::Attach —— 衰老：取消原效果（改为时间流速递减）");
                h.Patch(mTake, prefix: new HarmonyMethod(preTake));
                D.Line("[AGING][PATCHED] Health::TakeDamage —— 衰老：造成与受到的伤害各 +" + DamageText);
            }
            catch (Exception e) { D.Err("[AGING] 安装失败：" + e); }
        }

        /// <summary>
        /// 把升级物件下各能力里名叫 _stat/_statValues 的 Stat.Values 换成空的（原效果作废），返回清了几个。
        /// 骨盾也用它。
        /// </summary>
        internal static int ClearStats(UpgradeObject upgrade)
        {
            int cleared = 0;
            // The true argument includes inactive children, so abilities on disabled objects are
            // emptied too.
            foreach (AbilityComponent comp in upgrade.GetComponentsInChildren<AbilityComponent>(true))
            {
                if (comp == null) continue;
                IAbility ab = comp.ability;
                if (ab == null) continue;
                // Fields must match both the type and one of the two exact names. A Stat.Values
                // field with any other name keeps its values.
                foreach (FieldInfo f in ab.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (f.FieldType != typeof(Stat.Values)) continue;
                    if (f.Name != "_stat" && f.Name != "_statValues") continue;
                    // Each matching field gets a new Stat.Values built from an empty array, and
                    // each one counts toward the returned total.
                    f.SetValue(ab, new Stat.Values(new Stat.Value[0]));
                    cleared++;
                }
            }
            return cleared;
        }

        /// <summary>Attach 前把衰老（名里含 Aging）身上的 Stat.Values 清空，原效果作废。</summary>
        private static void Prefix(UpgradeObject __instance)
        {
            try
            {
                if (__instance == null) return;
                string n = __instance.name;
                // An ordinal substring test, so any upgrade whose object name contains Aging is
                // emptied, with or without a clone suffix.
                if (string.IsNullOrEmpty(n) || n.IndexOf("Aging", StringComparison.Ordinal) < 0) return;
                int cleared = ClearStats(__instance);
                // Only the first Aging attach is reported, whether or not it found fields.
                if (!_logged)
                {
                    _logged = true;
                    if (cleared > 0) D.Line("[AGING] 衰老已改造：清空 " + cleared + " 个 Stat.Values（原效果作废）→ 改为时间流速每秒 -1%（最多 -50%）、造成/受到伤害 +" + DamageText);
                    else D.Err("[AGING] 没找到 Stat.Values 字段 —— 原效果可能没被清掉");
                }
            }
            catch (Exception e)
            {
                if (_err++ < 3) D.Err("[AGING] Prefix 异常：" + e.Message);
            }
        }

        /// <summary>
        /// 持有衰老的玩家挨打或打人：伤害 ×1.5。自己打自己只乘一次。
        /// </summary>
        private static void DamagePrefix(Health __instance, ref Damage damage)
        {
            try
            {
                Character p = UpgradeAgingTime.Owner;
                // A Damage already marked null is left unchanged.
                if (p == null || __instance == null || damage.@null) return;
                // Either side matching is enough. The holder hitting an enemy and an enemy hitting
                // the holder both get ×1.5, while hits between other characters pass through.
                if (__instance.owner == p || damage.attacker.character == p)
                    damage.percentMultiplier *= DamageMultiplier;
            }
            catch (Exception e)
            {
                if (_err++ < 3) D.Err("[AGING] DamagePrefix 异常：" + e.Message);
            }
        }
    }
}
