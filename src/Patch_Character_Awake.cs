/*
 * Hands each player character that awakens to Patch_ManeOfBeastKing, which stores it for the other
 * patches; other characters are ignored and errors are logged.
 */
using System;
using Characters;
using HarmonyLib;
using UnityEngine;

namespace ZalmeZo
{
    [HarmonyPatch]
    internal static class Patch_Character_Awake
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Awake")]
        private static void Postfix(Character __instance)
        {
            try
            {
                Perf.Inc(9);
                if (__instance == null || __instance.type != Character.Type.Player) return;
                Patch_ManeOfBeastKing.OnPlayerAwaken(__instance);
            }
            catch (Exception e) { D.Warn("[AWAKE] 异常: " + e.Message); }
        }
    }
}
