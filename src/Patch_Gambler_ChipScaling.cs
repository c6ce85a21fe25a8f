/*
 * Forces one entry of the gambler passive's private _stat list to follow whether any chips are
 * held. Install attaches a postfix to GamblerPassive.Instance.UpdateStat and caches the _stat
 * FieldInfo. Because the postfix runs after UpdateStat, it overwrites whatever that method left in
 * the matching entries. It reads the chip gauge through GamblerChips.FromPassive and writes
 * FixedSkillSpeed when chips are present or 0 when not. It asks the owner's stat to recalculate
 * only if a value actually changed.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Characters.Abilities.Weapons.Gambler;
using Characters.Gear.Weapons.Gauges;

namespace ZalmeZo
{
    // ==================================================================
    // 赌徒持有筹码时技能攻速固定 +100%
    //   对 GamblerPassive.Instance::UpdateStat 做 Postfix：在 _stat 中找
    //   PercentPoint / 技能攻速 这一项，持有 ≥1 筹码时写 1.0，否则写 0；
    //   有改动时通知角色属性重算。
    // ==================================================================
    internal static class Patch_Gambler_ChipScaling
    {
        private const double FixedSkillSpeed = 1.0;
        /// <summary>
        /// These two indices are compared with each Value's categoryIndex and kindIndex to pick the
        /// entries that are rewritten.
        /// </summary>
        private const int CatPercentPoint = 3;
        private const int KindSkillAttackSpeed = 28;

        /// <summary>
        /// This is read in every postfix call, so Install refuses to patch when it is missing.
        /// </summary>
        private static FieldInfo _fStat;

        internal static void Install(Harmony h)
        {
            try
            {
                var tInst = typeof(GamblerPassive.Instance);
                var mUpdate = AccessTools.Method(tInst, "UpdateStat", Type.EmptyTypes);
                var mPost = AccessTools.Method(typeof(Patch_Gambler_ChipScaling), nameof(Postfix), new Type[] { tInst });
                _fStat = AccessTools.Field(tInst, "_stat");

                // All three lookups are required; without _fStat the postfix could not reach the
                // values it rewrites.
                if (mUpdate == null || mPost == null || _fStat == null)
                {
                    D.Err("[CHIPSCALE] 缺件 —— 未装（upd=" + (mUpdate != null) + ", post=" + (mPost != null) + ", stat=" + (_fStat != null) + "）");
                    return;
                }

                h.Patch(mUpdate, postfix: new HarmonyMethod(mPost));
                D.Line("[CHIPSCALE][PATCHED] GamblerPassive.Instance::UpdateStat（持有筹码时施法速度固定 +100%）");
            }
            catch (Exception e) { D.Err("[CHIPSCALE] 安装失败: " + e); }
        }

        private static void Postfix(GamblerPassive.Instance __instance)
        {
            try
            {
                if (__instance == null) return;
                var g = __instance.ability;
                if (g == null) return;

                // When the field holds something other than Values, the as cast yields null and
                // the postfix leaves everything alone.
                var stat = _fStat.GetValue(__instance) as Characters.Stat.Values;
                if (stat == null || stat.values == null) return;

                // 持有筹码时技能攻速 +100%，没有筹码时为 0。
                ValueGauge gb = GamblerChips.FromPassive(g);
                // A gauge at 0 gives 0.0 and a gauge at 1 gives 1.0. A missing gauge is treated as
                // holding no chips.
                double desired = (gb != null && gb.currentValue > 0.001f) ? FixedSkillSpeed : 0.0;

                bool changed = false;
                for (int i = 0; i < stat.values.Length; i++)
                {
                    var v = stat.values[i];
                    if (v == null) continue;
                    // Every matching entry is updated, not just the first. Entries already equal
                    // to desired are skipped so they don't set changed.
                    if (v.categoryIndex == CatPercentPoint && v.kindIndex == KindSkillAttackSpeed
                        && v.value != desired)
                    {
                        v.value = desired;
                        changed = true;
                    }
                }
                // The recalculation request is sent only after a real change, so repeated
                // UpdateStat calls with a steady chip state cause no extra work.
                if (changed && __instance.owner != null && __instance.owner.stat != null)
                    __instance.owner.stat.SetNeedUpdate();
            }
            catch (Exception e) { if (D.Once("chipscale_post")) D.Err("[CHIPSCALE] Postfix 异常: " + e); }
        }
    }
}
