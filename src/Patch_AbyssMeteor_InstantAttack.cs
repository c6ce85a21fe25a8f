/*
 * Makes the area damage an InstantAttack deals on Run count as basic-attack damage while the owner
 * is charging, as judged by Patch_HighWarlock_MeteorAsBasic. Install resolves the private _hitInfo
 * field and the Run(Character) overload, and patches only when all four handles are found. Prefix
 * swaps the hit info before Run, and Postfix passes the value Prefix stored to Restore after Run,
 * so each rewrite is undone around that one run.
 */
using System;
using System.Reflection;
using Characters;
using Characters.Operations;
using Characters.Operations.Attack;
using HarmonyLib;

namespace ZalmeZo
{
    /// <summary>
    /// 深渊陨星 2 级：技能侧的 InstantAttack（小陨石落地的范围伤害）在 AbyssMeteor_2 蓄力期间
    /// 按普攻伤害结算 —— 仿 Patch_MinionCrit_InstantAttack 改写 _hitInfo，Run 之后改回。
    /// 蓄力判定与改写在 Patch_HighWarlock_MeteorAsBasic。
    /// </summary>
    internal static class Patch_AbyssMeteor_InstantAttack
    {
        private static FieldInfo _fHi;
        /// <summary>
        /// Counts Prefix failures; because of the post-increment, only the first three are logged,
        /// when it reads 0, 1 and 2.
        /// </summary>
        private static int _err;

        internal static void Install(Harmony h)
        {
            try
            {
                _fHi = AccessTools.Field(typeof(InstantAttack), "_hitInfo");
                MethodInfo run = AccessTools.Method(typeof(InstantAttack), "Run", new[] { typeof(Character) });
                MethodInfo pre = AccessTools.Method(typeof(Patch_AbyssMeteor_InstantAttack), nameof(Prefix));
                MethodInfo post = AccessTools.Method(typeof(Patch_AbyssMeteor_InstantAttack), nameof(Postfix));
                if (run == null || pre == null || post == null || _fHi == null)
                {
                    D.Err("[METEOR] 缺件 —— 小陨石 InstantAttack 普攻化未安装（run=" + (run != null)
                        + ", pre=" + (pre != null) + ", post=" + (post != null) + ", hit=" + (_fHi != null) + "）");
                    return;
                }
                h.Patch(run, new HarmonyMethod(pre), new HarmonyMethod(post));
                D.Line("[METEOR][PATCHED] InstantAttack::Run（深渊陨星 2 级：蓄力期间小陨石的范围伤害 → 普攻伤害）");
            }
            catch (Exception e) { D.Err("[METEOR] Install 异常: " + e); }
        }

        /// <summary>__state holds the HitInfo that was rewritten, so the postfix puts back only that.</summary>
        private static void Prefix(InstantAttack __instance, Character owner, ref HitInfo __state)
        {
            // Reset first so that a skipped or failed rewrite leaves null in the state Postfix
            // receives.
            __state = null;
            try
            {
                if (__instance == null || !Patch_HighWarlock_MeteorAsBasic.Charging(owner)) return;
                __state = Patch_HighWarlock_MeteorAsBasic.ToBasic(_fHi.GetValue(__instance) as HitInfo);
            }
            catch (Exception e) { if (_err++ < 3) D.Err("[METEOR] InstantAttack Prefix 异常: " + e.Message); }
        }

        private static void Postfix(HitInfo __state)
        {
            Patch_HighWarlock_MeteorAsBasic.Restore(__state);
        }
    }
}
