/*
 * While a quintessence named Sphinx is equipped, adds one Duel and one Execution inscription on
 * top of what the inventory's synergy update computes. A Harmony postfix runs after each
 * Inventory.UpdateSynergy call. It checks the mod switch and Equipped, raises both counts and then
 * calls the synergy's UpdateBonus.
 */
using Characters;
using Characters.Gear;
using Characters.Gear.Items;
using Characters.Gear.Quintessences;
using Characters.Gear.Synergy.Inscriptions;
using Characters.Gear.Weapons;
using Characters.Operations;
using Characters.Operations.Attack;
using Characters.Player;
using Characters.Projectiles;
using HarmonyLib;
using Singletons;
using System;
using System.Collections.Generic;
using Services;
using UnityEngine;
namespace ZalmeZo
{
    internal static class SphinxQuintessenceMod
    {
        internal const string PrefabName = "Sphinx";
        internal static int LogCount;

        internal static bool Equipped(Inventory inv)
        {
            if (inv == null) return false;
            try
            {
                QuintessenceInventory qi = inv.quintessence;
                if (qi == null || qi.items == null) return false;
                List<Quintessence> items = qi.items;
                for (int i = 0; i < items.Count; i++)
                {
                    Quintessence q = items[i];
                    if (q == null) continue;
                    string n; try { n = q.name; } catch { continue; }
                    if (string.IsNullOrEmpty(n)) continue;
                    // Besides the exact prefab name, names starting with "Sphinx(" are accepted,
                    // which covers the "(Clone)" suffix Unity gives to instantiated objects.
                    if (n == PrefabName || n.StartsWith("Sphinx(", StringComparison.Ordinal)) return true;
                }
            }
            catch { }
            return false;
        }
    }

    /// <summary>携带狮身人面兽精华时，决斗与处刑刻印各 +1。</summary>
    [HarmonyPatch(typeof(Inventory), "UpdateSynergy")]
    internal static class Patch_SphinxQuintessence_Inscriptions
    {
        private static void Postfix(Inventory __instance)
        {
            try
            {
                if (__instance == null) return;
                // A missing Enabled entry is treated as enabled.
                if (GearMod.Enabled != null && !GearMod.Enabled.Value) return;
                if (!SphinxQuintessenceMod.Equipped(__instance)) return;
                Characters.Gear.Synergy.Synergy syn = __instance.synergy;
                if (syn == null) return;
                // Both inscriptions must be present; if either is null, neither count is changed.
                Inscription duel = syn.inscriptions[Inscription.Key.Duel];
                Inscription execution = syn.inscriptions[Inscription.Key.Execution];
                if (duel == null || execution == null) return;
                duel.count++;
                execution.count++;
                syn.UpdateBonus();
                // Only the first five successful runs are logged. The first failure sets LogCount
                // to 6, which allows a single warning and also ends success logging.
                if (SphinxQuintessenceMod.LogCount++ < 5)
                    D.Line("[SPHINX] 携带狮身人面兽精华 → 决斗刻印 " + duel.count + " / 处刑刻印 " + execution.count + "（已含本 MOD 的 +1）");
            }
            catch (Exception e)
            {
                if (SphinxQuintessenceMod.LogCount < 6)
                {
                    SphinxQuintessenceMod.LogCount = 6;
                    D.Warn("[SPHINX] 刻印加成失败：" + e.Message);
                }
            }
        }
    }
}
