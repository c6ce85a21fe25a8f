/*
 * Keeps a per-slot stack count on the stackable stat bonus of inventory items whose name, once
 * trailing "(Clone)" suffixes are removed, matches PrefabName, and saves it per run seed in
 * PlayerPrefs. AddStack raises each matching item's stack by one and records it. Tick, called
 * repeatedly, lifts the ability's stack cap to 999 through reflection, restores a stack that has
 * dropped below its record, and records any growth. Both work on the slot-indexed _saved map,
 * which EnsureLoaded reloads only when the seed changes and Flush writes back. The Harmony prefix
 * at the end skips Refresh for abilities that IsOurs claims.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Characters.Abilities;
using Characters.Abilities.CharacterStat;
using Characters.Gear.Items;
using HarmonyLib;
using UnityEngine;

namespace ZalmeZo
{
    internal static class DarkOmenStackMod
    {
        private const string PrefabName = "UnknownDarkness";
        private const string PrefKey = "ZalmeZo.DarkOmen.Stack";
        /// <summary>
        /// A stack cap at or above this value marks an ability as uncapped, and IsOurs treats that
        /// alone as enough to claim it.
        /// </summary>
        internal const int UncappedMaxStack = 999;
        /// <summary>
        /// Used only in log text: 1.0 per stack prints as +100% per stack, so a stack of 3 prints a
        /// total of +300%.
        /// </summary>
        internal const double StatPerStackPP = 1.0;

        /// <summary>
        /// All four exception handlers in this class share this flag, so only the first failure of
        /// any kind is logged.
        /// </summary>
        private static bool _warned;
        /// <summary>
        /// Counters that throttle log lines; past their limits, lines print only while diagnostics
        /// are on.
        /// </summary>
        private static int _restoreLogs;
        private static int _updateLogs;
        private static int _addLogs;
        /// <summary>
        /// Cached handle to the private backing field of maxStack, looked up the first time a cap
        /// needs raising.
        /// </summary>
        private static FieldInfo _maxStackField;

        /// <summary>
        /// Claims an ability by its raised cap or by membership in the set Tick fills; null gives
        /// false.
        /// </summary>
        internal static bool IsOurs(StackableStatBonus ab)
        {
            if (ab == null) return false;
            if (ab.maxStack >= UncappedMaxStack) return true;
            return _ours.Contains(ab);
        }

        internal static void AddStack(Characters.Character owner)
        {
            try
            {
                if (owner == null || owner.playerComponents == null) return;
                var inv = owner.playerComponents.inventory;
                if (inv == null || inv.item == null) return;
                var list = inv.item.items;
                if (list == null || list.Count == 0) return;

                // The run seed keys what is saved; with a seed of 0 or int.MinValue stacks still
                // rise but nothing is recorded.
                int seed = Dominator.GetRunSeed();
                bool dirty = false;
                bool ensured = false;

                for (int i = 0; i < list.Count; i++)
                {
                    if (!IsTargetItem(list[i])) continue;
                    var sb = FindStackable(list[i]);
                    if (sb == null) continue;

                    // The stack is rounded to an int before adding one, so 2.0 becomes 3.
                    int before = Mathf.RoundToInt(sb.stack);
                    int after = before + 1;
                    sb.stack = after;

                    if (_addLogs < 10 || CoinOfExtinctionMod.DiagOn)
                    {
                        _addLogs++;
                        D.Line("[DARKOMEN] 复活/重组 → 槽位" + i + " 层数 " + before + " → " + after +
                               "（每层物攻/魔攻 +" + (StatPerStackPP * 100.0).ToString("0.#") + "%，当前共 +" +
                               (StatPerStackPP * after * 100.0).ToString("0.#") + "%）");
                    }

                    if (seed == 0 || seed == int.MinValue) continue;
                    // Loads the saved map at most once per call, and only when a matching item is
                    // found under a valid seed.
                    if (!ensured) { EnsureLoaded(seed); ensured = true; }
                    int prev;
                    // The record only ever rises: a saved 5 and a new stack of 3 leave 5 in place,
                    // and the slot is not marked dirty.
                    if (!_saved.TryGetValue(i, out prev) || prev < after) { _saved[i] = after; dirty = true; }
                }

                if (dirty) Flush();
            }
            catch (Exception e)
            {
                if (!_warned) { _warned = true; D.Warn("[DARKOMEN] AddStack 异常: " + e.Message); }
            }
        }

        /// <summary>
        /// Removes every trailing "(Clone)", so a name with two such suffixes still matches, then
        /// compares without regard to case.
        /// </summary>
        private static bool IsTargetItem(Item it)
        {
            if (it == null) return false;
            var n = it.name;
            if (n == null) return false;
            while (n.EndsWith("(Clone)", StringComparison.Ordinal)) n = n.Substring(0, n.Length - "(Clone)".Length);
            return string.Equals(n, PrefabName, StringComparison.OrdinalIgnoreCase);
        }

        internal static void Tick()
        {
            try
            {
                // Reads the player stored by the Awake patch through Patch_ManeOfBeastKing rather
                // than taking a parameter.
                var player = Patch_ManeOfBeastKing._player;
                if (player == null || player.playerComponents == null) return;
                // Returns before walking the inventory when the ledger counts none of this item.
                if (GearBuffLedger.CountOf(PrefabName) == 0) return;

                var inv = player.playerComponents.inventory;
                if (inv == null || inv.item == null) return;
                var list = inv.item.items;
                if (list == null || list.Count == 0) return;

                int seed = Dominator.GetRunSeed();
                // Unlike AddStack, Tick does nothing without a valid seed, because restoring needs
                // the loaded map.
                if (seed == 0 || seed == int.MinValue) return;
                EnsureLoaded(seed);

                bool dirty = false;
                for (int i = 0; i < list.Count; i++)
                {
                    var it = list[i];
                    if (!IsTargetItem(it)) continue;
                    var sb = FindStackable(it);
                    if (sb == null) continue;

                    try
                    {
                        // The component is cast back to AbilityComponent to reach its ability; if
                        // either cast fails, the cap step is skipped but restoring still runs.
                        var comp = sb as AbilityComponent;
                        var ab = comp == null ? null : comp.ability as StackableStatBonus;
                        if (ab != null)
                        {
                            // Once the set grows past 64 it is emptied; abilities still present
                            // are added back in the same pass.
                            if (_ours.Count > 64) _ours.Clear();
                            _ours.Add(ab);
                            if (ab.maxStack < UncappedMaxStack)
                            {
                                if (_maxStackField == null)
                                    _maxStackField = AccessTools.Field(typeof(StackableStatBonus), "_maxStack");
                                if (_maxStackField != null)
                                {
                                    int old = ab.maxStack;
                                    // Writes the private backing field directly; after this the
                                    // cap check alone makes IsOurs true.
                                    _maxStackField.SetValue(ab, UncappedMaxStack);
                                    if (_restoreLogs < 3 || CoinOfExtinctionMod.DiagOn)
                                        D.Line("[DARKOMEN] 叠层上限 " + old + " → " + UncappedMaxStack);
                                }
                            }
                        }
                    }
                    catch { }

                    // A stack below its record is raised back, so a record of 4 and a current
                    // stack of 1 gives 4.
                    int current = Mathf.RoundToInt(sb.stack);
                    int saved;
                    if (_saved.TryGetValue(i, out saved) && saved > current)
                    {
                        sb.stack = saved;
                        if (_restoreLogs < 3 || CoinOfExtinctionMod.DiagOn)
                        {
                            _restoreLogs++;
                            D.Line("[DARKOMEN] 槽位" + i + " 层数被重置 " + current + " → 恢复 " + saved);
                        }
                        current = saved;
                    }
                    else if (current > 0 && current != saved)
                    {
                        // Reached when the stack is positive and above the record or has no record
                        // (saved reads 0), so a record of 4 and a stack of 6 stores 6; a stack of
                        // 0 is never recorded.
                        _saved[i] = current; dirty = true;
                        if (_updateLogs < 3 || CoinOfExtinctionMod.DiagOn)
                        {
                            _updateLogs++;
                            // A missing record reads as 0 and is shown as a dash.
                            D.Line("[DARKOMEN] 槽位" + i + " 层数记录 " + (saved == 0 ? "—" : saved.ToString()) + " → " + current);
                        }
                    }
                }

                if (dirty) Flush();
            }
            catch (Exception e)
            {
                if (!_warned) { _warned = true; D.Warn("[DARKOMEN] Tick 异常: " + e.Message); }
            }
        }

        /// <summary>
        /// Searches the item and all its children, inactive ones included, and returns the first
        /// StackableStatBonusComponent, or null.
        /// </summary>
        private static IStackable FindStackable(Item item)
        {
            if (item == null) return null;
            var mbs = item.GetComponentsInChildren<MonoBehaviour>(true);
            if (mbs == null) return null;
            for (int i = 0; i < mbs.Length; i++)
            {
                var mb = mbs[i];
                if (mb == null) continue;
                var sb = mb as StackableStatBonusComponent;
                if (sb != null) return sb;
            }
            return null;
        }

        /// <summary>
        /// Maps inventory slot index to the highest stack seen; slots, not item identity, key the
        /// record.
        /// </summary>
        private static readonly Dictionary<int, int> _saved = new Dictionary<int, int>();
        /// <summary>
        /// Abilities seen by Tick, which IsOurs also claims while their cap is still below 999.
        /// </summary>
        private static readonly HashSet<StackableStatBonus> _ours = new HashSet<StackableStatBonus>();
        /// <summary>
        /// Seed the map was loaded for; callers never pass int.MinValue, so the first valid seed
        /// always triggers a load.
        /// </summary>
        private static int _mapSeed = int.MinValue;

        /// <summary>
        /// On a new seed the map is cleared before reading, so a stored string for another seed
        /// leaves it empty.
        /// </summary>
        private static void EnsureLoaded(int seed)
        {
            if (_mapSeed == seed) return;
            _mapSeed = seed;
            _saved.Clear();
            try
            {
                string s = UnityEngine.PlayerPrefs.GetString(PrefKey, string.Empty);
                if (string.IsNullOrEmpty(s)) return;
                // The stored format is seed;slot:stack;slot:stack, so "42;0:3;2:5" loads slot 0 as
                // 3 and slot 2 as 5.
                string[] parts = s.Split(';');
                if (parts.Length < 2) return;
                int saveSeed;
                if (!int.TryParse(parts[0], out saveSeed) || saveSeed != seed) return;
                for (int i = 1; i < parts.Length; i++)
                {
                    string[] pair = parts[i].Split(':');
                    int idx, stack;
                    // Malformed pairs, negative slots and stacks of zero or less are skipped one
                    // by one.
                    if (pair.Length == 2 && int.TryParse(pair[0], out idx) && int.TryParse(pair[1], out stack) &&
                        idx >= 0 && stack > 0)
                        _saved[idx] = stack;
                }
            }
            catch (Exception e)
            {
                if (!_warned) { _warned = true; D.Warn("[DARKOMEN] 读取记录失败: " + e.Message); }
            }
        }

        private static void Flush()
        {
            try
            {
                var sb = new StringBuilder();
                // Writes the whole map under the current seed in the format EnsureLoaded reads,
                // replacing the earlier value.
                sb.Append(_mapSeed);
                foreach (var kv in _saved) sb.Append(';').Append(kv.Key).Append(':').Append(kv.Value);
                UnityEngine.PlayerPrefs.SetString(PrefKey, sb.ToString());
                UnityEngine.PlayerPrefs.Save();
            }
            catch (Exception e)
            {
                if (!_warned) { _warned = true; D.Warn("[DARKOMEN] 写入记录失败: " + e.Message); }
            }
        }
    }

    [HarmonyPatch(typeof(StackableStatBonus.Instance), "Refresh")]
    internal static class Patch_DarkOmen_StackRefresh
    {
        /// <summary>
        /// Returning false skips Refresh for claimed abilities; any other case, including an
        /// exception, lets it run.
        /// </summary>
        private static bool Prefix(StackableStatBonus.Instance __instance)
        {
            try
            {
                if (__instance == null) return true;
                var ab = __instance.ability;
                if (DarkOmenStackMod.IsOurs(ab)) return false;
            }
            catch { }
            return true;
        }
    }
}
