/*
 * Raises the per-tick damage of the Tetanus ability by rewriting its private _damage field through
 * reflection. The write happens just before CreateInstance(Character) runs, so the instance built
 * for the target already reads the new value. Install looks up the field and the method once and
 * patches only when both, and the prefix, are found.
 */
using System;
using System.Reflection;
using Characters;
using Characters.Abilities.Weapons;
using HarmonyLib;

namespace ZalmeZo
{
    /// <summary>
    /// 骷髅剑破伤风：每跳伤害 3 → 10。
    /// 在 Tetanus.CreateInstance 之前（破伤风挂到敌人身上时）把能力的 _damage 从 3 改成 10。
    /// </summary>
    internal static class Patch_SkeletonSword_TetanusDamage
    {
        private const int VanillaDamage = 3;
        private const int ModDamage = 10;

        private static FieldInfo _fDamage;
        private static int _log;
        private static int _err;

        internal static void Install(Harmony h)
        {
            try
            {
                _fDamage = AccessTools.Field(typeof(Tetanus), "_damage");
                // The parameter list selects the overload that takes one Character. With any other
                // signature, target stays null and the patch is skipped.
                MethodInfo target = AccessTools.Method(typeof(Tetanus), "CreateInstance", new[] { typeof(Character) });
                MethodInfo pre = AccessTools.Method(typeof(Patch_SkeletonSword_TetanusDamage), nameof(Prefix));
                if (target == null || pre == null || _fDamage == null)
                {
                    D.Err("[TETANUS] 缺件 —— 破伤风跳伤未改（target=" + (target != null) + ", pre=" + (pre != null)
                        + ", dmg=" + (_fDamage != null) + "）");
                    return;
                }
                h.Patch(target, prefix: new HarmonyMethod(pre));
                D.Line("[TETANUS][PATCHED] Tetanus::CreateInstance（骷髅剑破伤风每跳 " + VanillaDamage + " → " + ModDamage + "）");
            }
            catch (Exception e) { D.Err("[TETANUS] Install 异常: " + e); }
        }

        /// <summary>
        /// The ability object is changed, so every later instance ticks for 10 too. Only an exact
        /// 3 is rewritten; any other configured value is left alone.
        /// </summary>
        private static void Prefix(Tetanus __instance)
        {
            try
            {
                if (__instance == null) return;
                int current = (int)_fDamage.GetValue(__instance);
                // After the first rewrite the field reads 10, so later CreateInstance calls on the
                // same ability return here without writing or logging.
                if (current != VanillaDamage) return;
                _fDamage.SetValue(__instance, ModDamage);
                // Only the first four rewrites are logged, and exceptions below are logged at most
                // three times.
                if (_log++ < 4) D.Line("[TETANUS] 破伤风每跳 " + current + " → " + ModDamage);
            }
            catch (Exception e) { if (_err++ < 3) D.Err("[TETANUS] Prefix 异常: " + e.Message); }
        }
    }
}
