using System;
using System.Collections;
using Characters;
using Characters.Operations;
using Characters.Operations.Customs;
using HarmonyLib;
using UnityEngine;

namespace ZalmeZo
{
    /// <summary>
    /// Prefix and postfix on GoldenManeSlash.Run(Character, Character). While the player holds
    /// the Golden Mane Rapier, each golden slash hits at 1.5 times its damage, and each triggered
    /// slash is followed by a second one after a short delay.
    /// </summary>
    // 金鬓双刃剑：金色刀痕伤害 1.5 倍；每次触发发动两次斩击
    [HarmonyPatch(typeof(GoldenManeSlash), nameof(GoldenManeSlash.Run), new Type[] { typeof(Character), typeof(Character) })]
    internal static class Patch_GoldenMane_SlashDamage
    {
        private const float DamageMult = 1.5f;
        private const float SecondDelay = 0.2f;

        // 持有金鬓双刃剑时为 true（GearMod.RefreshWeaponArmed 设置）。
        internal static bool Armed;

        // 第二刀执行期间为 true：它不再排入第三刀。
        private static bool _second;
        private static int _log, _err;

        /// <summary>
        /// Raises the slash's damage multiplier for this one run; __state keeps the original for
        /// the postfix to put back (NaN when nothing was changed).
        /// </summary>
        private static void Prefix(GoldenManeSlash __instance, ref float __state)
        {
            __state = float.NaN;
            if (!Armed) return;
            try
            {
                HitInfo hi = __instance == null ? null : __instance.hitInfo;
                if (hi == null) return;
                __state = hi.damageMultiplier;
                hi.damageMultiplier = __state * DamageMult;
            }
            catch (Exception e) { if (_err++ < 5) D.Err("[GOLDMANE] Run Prefix 异常: " + e.Message); }
        }

        private static void Postfix(GoldenManeSlash __instance, Character owner, Character target, float __state)
        {
            try
            {
                if (!float.IsNaN(__state)) __instance.hitInfo.damageMultiplier = __state;   // 复原倍率
                if (!Armed || _second) return;
                if (owner == null || owner.playerComponents == null || target == null) return;
                var pl = Plugin.Instance;
                if (pl != null) pl.StartCoroutine(SecondSlash(__instance, owner, target));
            }
            catch (Exception e) { if (_err++ < 5) D.Err("[GOLDMANE] Run Postfix 异常: " + e.Message); }
        }

        /// <summary>
        /// After the delay the slash runs once more at the same target, unless the slash, the
        /// owner or the target is gone, the target is dead, or the rapier is no longer held.
        /// </summary>
        private static IEnumerator SecondSlash(GoldenManeSlash op, Character owner, Character target)
        {
            yield return new WaitForSeconds(SecondDelay);
            if (op == null || owner == null || target == null || !Armed) yield break;
            if (target.health == null || target.health.dead) yield break;
            _second = true;
            try
            {
                op.Run(owner, target);
                if (_log++ < 8) D.Line("[GOLDMANE] 第二次斩击 → " + target.name);
            }
            catch (Exception e) { if (_err++ < 5) D.Err("[GOLDMANE] 第二次斩击异常: " + e.Message); }
            finally { _second = false; }
        }
    }
}
