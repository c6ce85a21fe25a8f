/*
 * Adds a Harmony postfix to CharacterStatus.Apply. After a Wound status is applied successfully,
 * and the character argument passes Sword4Helper.Is4, it calls Apply a second time with the same
 * arguments on the same CharacterStatus.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Characters;

namespace ZalmeZo
{
    internal static class Patch_SkeletonSword4_WoundBleed
    {
        /// <summary>
        /// Set around the nested Apply call so that the postfix it triggers returns at once instead
        /// of recursing without end.
        /// </summary>
        private static bool _reentrant;
        private static int _count, _err;

        internal static void Install(Harmony h)
        {
            try
            {
                var apply = AccessTools.Method(typeof(CharacterStatus), "Apply",
                    new Type[] { typeof(Characters.Character), typeof(CharacterStatus.ApplyInfo) });
                var post = typeof(Patch_SkeletonSword4_WoundBleed).GetMethod(
                    "Postfix", BindingFlags.Static | BindingFlags.NonPublic);
                if (apply == null || post == null)
                {
                    D.Err("[SWORD4-BLEED] 缺件 —— 创伤立即流血未安装（apply=" +
                          (apply != null) + ", post=" + (post != null) + "）");
                    return;
                }
                // Only a postfix is registered, so the original Apply runs first and its boolean
                // result arrives as __result.
                h.Patch(apply, postfix: new HarmonyMethod(post));
                D.Line("[PATCHED] CharacterStatus::Apply —— 4 世施加创伤时立即结算一次流血（不减伤）");
            }
            catch (Exception ex)
            {
                D.Err("[SWORD4-BLEED] 安装失败：" + ex);
            }
        }

        private static void Postfix(CharacterStatus __instance, Characters.Character __0,
                                    CharacterStatus.ApplyInfo __1, bool __result)
        {
            try
            {
                // __result is Apply's own return value, so a failed application is not repeated.
                if (!__result || _reentrant) return;
                if (__instance == null) return;
                if (__1 == null || __1.kind != CharacterStatus.Kind.Wound) return;
                var player = __0;
                if (player == null || player.playerComponents == null) return;
                if (!Sword4Helper.Is4(player)) return;

                _reentrant = true;
                try
                {
                    __instance.Apply(player, __1);
                    _count++;
                    // Lets the D.Line call through for the first five repeats and then every
                    // hundredth, e.g. counts 1–5, 100, 200.
                    if (_count <= 5 || _count % 100 == 0)
                        D.Line("[SWORD4-BLEED] 创伤立即流血 → 目标 '" + __instance.name +
                               "'（累计 " + _count + " 次）");
                }
                finally { _reentrant = false; }
            }
            catch (Exception ex)
            {
                _reentrant = false;
                // _err limits the D.Err call to the first three exceptions.
                if (_err++ < 3) D.Err("[SWORD4-BLEED] Postfix 异常：" + ex.Message);
            }
        }
    }
}
