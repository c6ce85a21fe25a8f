/*
 * Resizes the player's item list to a base of nine slots plus two for each item named
 * CI-TouchStone it holds, and widens the save arrays so the extra slots can be stored. Harmony
 * postfixes on ItemInventory.EquipAt, ItemInventory.Drop and Inventory.Save call Adjust to grow or
 * shrink the list, and shrinking drops overflow items on the ground. LoadFromSave is bracketed by
 * BeginLoad and EndLoad: the list is padded to SaveLen, and _loading holds Adjust off until the
 * postfix trims it. Before Inventory.Save, PadForSave pads the list to the save array length.
 * After Save.Initialize, WidenSave swaps in SaveLen-sized arrays.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Characters;
using Characters.Gear.Items;
using Characters.Player;
using static Data.GameData;
using Services;
using Singletons;
using UnityEngine;

namespace SkulCustomItems
{
    static class ItemSlots
    {
        /// <summary>
        /// Slot count with no stones; since CountStones is never negative, Adjust never targets
        /// fewer slots than this.
        /// </summary>
        internal const int Base = 9;
        /// <summary>
        /// Slots added per stone; with three stones Adjust targets 9 + 2 * 3 = 15.
        /// </summary>
        internal const int PerStone = 2;
        /// <summary>
        /// Length WidenSave gives each save array, the pad target for BeginLoad, and the fallback
        /// for PadForSave when the array length can't be read.
        /// </summary>
        internal const int SaveLen = 24;

        const string StonePrefab = "CI-TouchStone";

        /// <summary>
        /// _busy stops Adjust from re-entering itself, because DropToGround calls inv.Drop, whose
        /// postfix calls Adjust again. _loading keeps Adjust off between BeginLoad and EndLoad so a
        /// half-loaded list is not trimmed.
        /// </summary>
        static bool _busy, _loading;
        /// <summary>
        /// Reflection handles to Save's four item array properties and to the string, float and int
        /// data array constructors, filled by InitRefl.
        /// </summary>
        static PropertyInfo _pItems, _pStacks, _pKw1, _pKw2;
        static ConstructorInfo _cStr, _cFlt, _cInt;
        /// <summary>
        /// _reflFailed keeps InitRefl from running again after a failed lookup, so a missing member
        /// is reported once and slot saving stays off.
        /// </summary>
        static bool _reflReady, _reflFailed;
        static bool _padLogged;
        /// <summary>
        /// Sets the list length to Base + PerStone * stones. Growing appends null slots. Shrinking
        /// walks from the end, drops every occupied slot at or past the target, then cuts the tail.
        /// Example: 12 slots and one stone give a target of 11, so slot 11 is dropped if filled and
        /// then removed. Errors are logged, and _busy is cleared in finally.
        /// </summary>
        internal static void Adjust(ItemInventory inv)
        {
            if (inv == null || _busy || _loading) return;
            if (inv.items == null) return;
            _busy = true;
            try
            {
                var L = inv.items;
                int want = Base + PerStone * CountStones(L);
                if (L.Count == want) return;
                if (L.Count < want)
                {
                    while (L.Count < want) L.Add(null);
                    if (D.DiagOn) D.Info("道具槽 " + L.Count + "（+" + (want - Base) + "）");
                }
                else
                {
                    int over = L.Count - want;
                    for (int i = L.Count - 1; i >= want; i--)
                        if (L[i] != null) DropToGround(inv, i);
                    // The length is checked again after the drops, which go through inv.Drop,
                    // before the tail is removed.
                    if (L.Count > want) L.RemoveRange(want, L.Count - want);
                    if (D.DiagOn) D.Info("道具槽 " + L.Count + "（收回 " + over + " 格，溢出道具已掉地）");
                }
            }
            catch (Exception e) { D.Err("Adjust 失败：" + e); }
            finally { _busy = false; }
        }

        /// <summary>
        /// _loading is set before the null check, so Adjust stays off for the whole load even with
        /// no list. The list is then padded with nulls so indices up to SaveLen - 1 exist.
        /// </summary>
        internal static void BeginLoad(ItemInventory inv)
        {
            _loading = true;
            if (inv == null || inv.items == null) return;
            try
            {
                while (inv.items.Count < SaveLen) inv.items.Add(null);
            }
            catch (Exception e) { D.Err("EnsureForLoad 失败：" + e); }
        }

        /// <summary>
        /// Clears the flag first because Adjust returns early while it is set, then fits the list
        /// to the loaded stone count.
        /// </summary>
        internal static void EndLoad(ItemInventory inv)
        {
            _loading = false;
            Adjust(inv);
        }

        /// <summary>
        /// Counts only names equal to StonePrefab or StonePrefab followed by '(', so
        /// "CI-TouchStone(Clone)" counts and "CI-TouchStone2" does not.
        /// </summary>
        static int CountStones(List<Item> list)
        {
            int n = 0;
            for (int i = 0; i < list.Count; i++)
            {
                var it = list[i];
                if (it == null || !it.name.StartsWith(StonePrefab, StringComparison.Ordinal)) continue;
                if (it.name.Length == StonePrefab.Length || it.name[StonePrefab.Length] == '(') n++;
            }
            return n;
        }

        /// <summary>
        /// Reads the item's position before inv.Drop, prefers the player's position when the lookup
        /// succeeds, and then places the item there with a random horizontal offset of up to 0.35
        /// units.
        /// </summary>
        static void DropToGround(ItemInventory inv, int index)
        {
            var it = inv.items[index];
            if (it == null) return;
            Vector3 pos = it.transform.position;
            try
            {
                var p = Singleton<Service>.Instance.levelManager.player;
                if (p != null) pos = p.transform.position;
            }
            catch { }
            inv.Drop(index);
            try { it.transform.position = pos + new Vector3(UnityEngine.Random.Range(-0.35f, 0.35f), 0f, 0f); }
            catch { }
        }

        /// <summary>
        /// Pads the list with nulls up to the length of the items array in Save.instance so the
        /// list is at least as long as that array. Returns quietly when there is no save, when
        /// reflection failed, or when the array is null. The Save postfix trims the list back
        /// afterwards.
        /// </summary>
        internal static void PadForSave(ItemInventory inv)
        {
            if (inv == null || inv.items == null) return;
            try
            {
                var save = Save.instance;
                if (save == null) return;
                if (!_reflReady && !_reflFailed) InitRefl();
                if (!_reflReady) return;
                var arr = _pItems.GetValue(save);
                if (arr == null) return;
                int len = SaveLen;
                int? l = LengthOf(arr); if (l.HasValue) len = l.Value;
                while (inv.items.Count < len) inv.items.Add(null);
                // Logs only the first padding in the session, and only when diagnostics are on.
                if (!_padLogged)
                {
                    _padLogged = true;
                    if (D.DiagOn) D.Info("存档补位首次生效：背包 " + inv.items.Count + " → " + len);
                }
            }
            catch (Exception e) { D.Err("存档补位失败：" + e); }
        }

        /// <summary>
        /// Reads a public field or property named "length" from the data array object. Returns null
        /// when neither exists.
        /// </summary>
        static int? LengthOf(object arr)
        {
            if (arr == null) return null;
            FieldInfo fi = arr.GetType().GetField("length");
            if (fi != null) return (int)fi.GetValue(arr);
            PropertyInfo pi = arr.GetType().GetProperty("length");
            if (pi != null) return (int)pi.GetValue(arr, null);
            return null;
        }

        /// <summary>
        /// Replaces Save's four item arrays with new SaveLen-long arrays under the same keys, using
        /// private setters if needed. Runs after Save.Initialize, so it overwrites the arrays that
        /// Initialize created.
        /// </summary>
        internal static void WidenSave(Save save)
        {
            if (save == null) return;
            if (!_reflReady && !_reflFailed) InitRefl();
            if (!_reflReady) return;
            try
            {
                _pItems.GetSetMethod(true).Invoke(save, new object[] { Make(_cStr, "Save/items") });
                _pStacks.GetSetMethod(true).Invoke(save, new object[] { Make(_cFlt, "Save/itemStacks") });
                _pKw1.GetSetMethod(true).Invoke(save, new object[] { Make(_cInt, "Save/itemKeywords1") });
                _pKw2.GetSetMethod(true).Invoke(save, new object[] { Make(_cInt, "Save/itemKeywords2") });
            }
            catch (Exception e) { D.Err("WidenSave 写回失败：" + e); }
        }

        /// <summary>
        /// Chooses the argument list from the constructor FindCtor picked: the three-parameter form
        /// gets false as its last argument.
        /// </summary>
        static object Make(ConstructorInfo ctor, string key)
        {
            if (ctor.GetParameters().Length == 3) return ctor.Invoke(new object[] { key, SaveLen, false });
            return ctor.Invoke(new object[] { key, SaveLen });
        }

        /// <summary>
        /// Looks up the four Save properties and three array constructors. Ready only when all
        /// seven are found; otherwise it logs which ones are missing and sets _reflFailed, and
        /// PadForSave and WidenSave then do nothing.
        /// </summary>
        static void InitRefl()
        {
            _reflReady = false;
            _reflFailed = false;
            try
            {
                const BindingFlags F = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;
                var t = typeof(Save);
                _pItems = t.GetProperty("items", F);
                _pStacks = t.GetProperty("itemStacks", F);
                _pKw1 = t.GetProperty("itemKeywords1", F);
                _pKw2 = t.GetProperty("itemKeywords2", F);
                _cStr = FindCtor(AccessTools.TypeByName("Data.StringDataArray"));
                _cFlt = FindCtor(AccessTools.TypeByName("Data.FloatDataArray"));
                _cInt = FindCtor(AccessTools.TypeByName("Data.IntDataArray"));
                _reflReady = _pItems != null && _pStacks != null && _pKw1 != null && _pKw2 != null
                             && _cStr != null && _cFlt != null && _cInt != null;
                if (!_reflReady)
                {
                    _reflFailed = true;
                    D.Err("存档扩容反射定位失败（items=" + (_pItems != null) + " stacks=" + (_pStacks != null)
                          + " kw1=" + (_pKw1 != null) + " kw2=" + (_pKw2 != null)
                          + " 构造器=" + (_cStr != null) + "/" + (_cFlt != null) + "/" + (_cInt != null)
                          + "）—— 第 10 格以后不会存档，但不影响其它功能");
                }
            }
            catch (Exception e) { _reflFailed = true; D.Err("InitRefl 异常：" + e); }
        }

        /// <summary>
        /// Prefers the (string, int, bool) constructor and falls back to (string, int); returns
        /// null for a null type.
        /// </summary>
        static ConstructorInfo FindCtor(Type t)
        {
            if (t == null) return null;
            return t.GetConstructor(new Type[] { typeof(string), typeof(int), typeof(bool) })
                ?? t.GetConstructor(new Type[] { typeof(string), typeof(int) });
        }
    }

    /// <summary>
    /// Equipping or dropping can change the stone count, so the slot count is recomputed after
    /// each.
    /// </summary>
    [HarmonyPatch]
    static class Patch_ItemSlots_EquipAt
    {
        [HarmonyPatch(typeof(ItemInventory), "EquipAt")]
        [HarmonyPostfix]
        static void Postfix(ItemInventory __instance)
        {
            try { ItemSlots.Adjust(__instance); }
            catch (Exception e) { D.Err("EquipAt 后槽位调整失败：" + e); }
        }
    }

    [HarmonyPatch]
    static class Patch_ItemSlots_Drop
    {
        [HarmonyPatch(typeof(ItemInventory), "Drop")]
        [HarmonyPostfix]
        static void Postfix(ItemInventory __instance)
        {
            try { ItemSlots.Adjust(__instance); }
            catch (Exception e) { D.Err("Drop 后槽位调整失败：" + e); }
        }
    }

    [HarmonyPatch]
    static class Patch_ItemSlots_Load
    {
        [HarmonyPatch(typeof(Inventory), "LoadFromSave")]
        [HarmonyPrefix]
        static void Prefix(Inventory __instance)
        {
            try { ItemSlots.BeginLoad(__instance.item); }
            catch (Exception e) { D.Err("读档前补槽失败：" + e); }
        }

        [HarmonyPatch(typeof(Inventory), "LoadFromSave")]
        [HarmonyPostfix]
        static void Postfix(Inventory __instance)
        {
            try { ItemSlots.EndLoad(__instance.item); }
            catch (Exception e) { D.Err("读档后收敛失败：" + e); }
            try
            {
                // Runs after EndLoad has fitted the list. Synergy is recomputed only when
                // NormalizeFixedKeywords reports a change.
                if (ItemRegistry.NormalizeFixedKeywords(__instance.item)) __instance.UpdateSynergy();
            }
            catch (Exception e) { D.Err("读档后纠正刻印失败：" + e); }
        }
    }

    [HarmonyPatch]
    static class Patch_ItemSlots_SaveInit
    {
        [HarmonyPatch(typeof(Save), "Initialize")]
        [HarmonyPostfix]
        static void Postfix(Save __instance)
        {
            try { ItemSlots.WidenSave(__instance); }
            catch (Exception e) { D.Err("存档数组扩容失败：" + e); }
        }
    }

    /// <summary>
    /// The prefix pads the list to the save array length, and the postfix trims it back to the size
    /// derived from the stone count.
    /// </summary>
    [HarmonyPatch]
    static class Patch_ItemSlots_Save
    {
        [HarmonyPatch(typeof(Inventory), "Save")]
        [HarmonyPrefix]
        static void Prefix(Inventory __instance)
        {
            try { ItemSlots.PadForSave(__instance.item); }
            catch (Exception e) { D.Err("Save 前补位失败：" + e); }
        }

        [HarmonyPatch(typeof(Inventory), "Save")]
        [HarmonyPostfix]
        static void Postfix(Inventory __instance)
        {
            try { ItemSlots.Adjust(__instance.item); }
            catch (Exception e) { D.Err("Save 后收敛失败：" + e); }
        }
    }
}
