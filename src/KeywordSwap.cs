/*
 * Replaces one keyword value with another on an item and on the first reference-typed object the
 * item holds, then refreshes the owner's synergy. Apply adds up the replacement counts that
 * SwapOnTarget returns for both objects, and it logs and updates synergy only when at least one
 * field changed.
 */
using System;
using System.Reflection;
using Characters.Abilities;
using Characters.Gear.Items;
using Characters.Player;
using HarmonyLib;
using UnityEngine;

namespace ZalmeZo
{
    internal static class KeywordSwap
    {
        /// <summary>
        /// from and to are compared and written as the enum's integer values; any error is caught
        /// and logged as a warning.
        /// </summary>
        internal static void Apply(Item item, int from, int to, string ruleName)
        {
            try
            {
                if (item == null) return;
                int n = 0;
                n += SwapOnTarget(item, from, to);
                object reference = FindReference(item);
                if (reference != null) n += SwapOnTarget(reference, from, to);

                if (n > 0)
                {
                    D.Line("[GEAR] " + ruleName + " 刻印对换 " + from + "→" + to + "（" + n + " 处）");
                    try
                    {
                        var inv = InscriptionMod.GetInventory(item.owner);
                        if (inv != null && inv.synergy != null) inv.UpdateSynergy();
                    }
                    catch { }
                }
            }
            catch (Exception e)
            {
                D.Warn("[GEAR] KeywordSwap 异常: " + e.Message);
            }
        }

        /// <summary>
        /// Field names tried on each target; a name not found anywhere in the type's hierarchy is
        /// skipped.
        /// </summary>
        private static readonly string[] _fields = { "keyword1", "keyword2", "prefabKeyword1", "prefabKeyword2" };

        private static int SwapOnTarget(object target, int from, int to)
        {
            if (target == null) return 0;
            int n = 0;
            var type = target.GetType();
            for (int i = 0; i < _fields.Length; i++)
            {
                FieldInfo f = null;
                // Walks up the base types so that private fields declared on a parent class are
                // found too.
                for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                {
                    f = t.GetField(_fields[i], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (f != null) break;
                }
                if (f == null) continue;
                try
                {
                    object raw = f.GetValue(target);
                    if (raw == null) continue;
                    // Compared as an integer and written back as the field's own enum type, so
                    // with from 3 and to 7 each listed field holding 3 becomes the value 7.
                    int v = Convert.ToInt32(raw);
                    if (v != from) continue;
                    f.SetValue(target, Enum.ToObject(f.FieldType, to));
                    n++;
                }
                catch { }
            }
            return n;
        }

        /// <summary>
        /// Returns the first non-null field whose type name contains "Reference" in any case,
        /// searching the item's own class before its bases; null if there is none or on error.
        /// </summary>
        private static object FindReference(Item item)
        {
            try
            {
                for (var t = item.GetType(); t != null && t != typeof(object); t = t.BaseType)
                {
                    var fs = t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    for (int i = 0; i < fs.Length; i++)
                    {
                        var fi = fs[i];
                        if (fi.FieldType.Name.IndexOf("Reference", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        object v = fi.GetValue(item);
                        if (v != null) return v;
                    }
                }
            }
            catch { }
            return null;
        }
    }
}
