/*
 * Harmony patches that pass game events to this mod's item and chest code. Two postfixes hand
 * every item or gear load request to ItemRegistry. A Save.ResetAll postfix and a chest-opened
 * postfix inform SlimeChestCopy, and a Treasure.AttachReward postfix hands off to SlimeExtraChest.
 * A prefix skips TreasureChest.Drop for chests SlimeChestCopy claims.
 */
using System;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Characters;
using Characters.Gear.Items;
using Characters.Gear.Synergy.Inscriptions;
using Characters.Gear.Weapons;
using Characters.Player;
using Data;
using static Data.GameData;
using ZalmeZo;
using GameResources;
using HarmonyLib;
using UI.GearPopup;
using UnityEngine;
using UnityEngine.UI;

namespace SkulCustomItems.Patches
{
    /// <summary>
    /// ItemReference.LoadAsync / GearReference.LoadAsync 的 postfix：把游戏返回的
    /// 请求交给 ItemRegistry 跟踪。
    /// </summary>
    [HarmonyPatch]
    static class Patch_Reference_LoadAsync
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemReference), nameof(ItemReference.LoadAsync), new Type[] { })]
        static void Postfix_Item(ItemReference __instance, ItemRequest __result)
        {
            // __result is the request that LoadAsync just returned, so ItemRegistry sees it before
            // the caller gets it.
            ItemRegistry.TrackItemRequest(__result, __instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(GearReference), nameof(GearReference.LoadAsync), new Type[] { })]
        static void Postfix_Gear(GearReference __instance, GearRequest __result)
        {
            ItemRegistry.TrackGearRequest(__result, __instance);
        }
    }

    /// <summary>
    /// Save.ResetAll 之后：通知 SlimeChestCopy 新的一局开始。
    /// </summary>
    [HarmonyPatch]
    static class Patch_Save_ResetAll
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Save), nameof(Save.ResetAll))]
        static void Postfix()
        {
            // Runs after every ResetAll, after the save data has been reset.
            SlimeChestCopy.OnNewRun();
        }
    }

    /// <summary>
    /// TreasureChest.Drop 的 prefix：本 MOD 的宝箱跳过原版 Drop，其他宝箱照常。
    /// </summary>
    [HarmonyPatch]
    static class Patch_TreasureChest_Drop
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(TreasureChest), nameof(TreasureChest.Drop))]
        static bool Prefix(TreasureChest __instance)
        {
            // Returning false makes Harmony skip the original Drop, and this happens only for
            // chests that IsOurChest accepts.
            return !SlimeChestCopy.IsOurChest(__instance);
        }
    }

    /// <summary>
    /// Treasure.AttachReward 之后：交给 SlimeExtraChest 处理。
    /// </summary>
    [HarmonyPatch]
    static class Patch_Treasure_AttachReward
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Treasure), nameof(Treasure.AttachReward), typeof(System.Random))]
        static void Postfix(Treasure __instance)
        {
            // Runs after the game has attached its reward, so SlimeExtraChest sees the treasure
            // with that reward in place.
            SlimeExtraChest.OnAttachReward(__instance);
        }
    }

    /// <summary>
    /// TreasureChest.InteractWithByPressing 之后：通知 SlimeChestCopy 宝箱已打开。
    /// </summary>
    [HarmonyPatch]
    static class Patch_TreasureChest_Opened
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(TreasureChest), nameof(TreasureChest.InteractWithByPressing), typeof(Character))]
        static void Postfix(TreasureChest __instance, Character character)
        {
            // A postfix, so it runs after the game's own interaction with the pressing character
            // has finished.
            SlimeChestCopy.OnChestOpened(__instance, character);
        }
    }
}
