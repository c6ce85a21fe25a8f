/*
 * Harmony postfix on ReviveOnce.Revive: once the original returns, it takes the ability's owner
 * and, if that character now has positive health, adds a DarkOmenStackMod stack and then calls
 * Dominator.OnRevive.
 */
using HarmonyLib;
using System;
using System.Reflection;
using Characters;
using Characters.Abilities;
using Characters.WitchBonus;

namespace ZalmeZo
{
    // 给“复活”补窗口检测（不改复活逻辑，只在它成功后再补一层）
    // 注意：这是类型安全写法——patch 的 original 必须是 ReviveOnce.Revive
    [HarmonyPatch]
    internal static class Patch_WitchBonus_ReviveOnce_Revive
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(ReviveOnce), "Revive");
        }

        private static void Postfix(ReviveOnce __instance)
        {
            try
            {
                if (__instance == null) return;

                Character character = ((IAbilityInstance)__instance).owner;
                if (character == null) return;

                // 复活成功才补（避免差几帧时提前触发）
                Health hp = character.health;
                if (hp == null) return;
                // Health at or below zero means the revive has not taken effect yet, so nothing is
                // added.
                if (hp.currentHealth <= 0) return;

                if (D.Once("reassemble_caught")) D.Line("REASSEMBLE  重组复活已捕获");

                DarkOmenStackMod.AddStack(character);
                Dominator.OnRevive(character);
            }
            catch (Exception e)
            {
                // Catching here keeps a failure from propagating out of the game's revive call.
                D.Err("ReviveOnce.Revive 异常：\n" + e);
            }
        }
    }
}
