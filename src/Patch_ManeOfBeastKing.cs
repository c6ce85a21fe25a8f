/*
 * Makes the debuff mark survive until its third hit. A postfix on the debuff instance's damage
 * handler counts hits per affected character in _hits; below the limit it adds the ability back to
 * the owner, and on the third hit it clears the count and adds nothing. OnPlayerAwaken stores the
 * player that gates this postfix and the DarkOmen tick, and PruneDead drops counts for characters
 * that are gone or dead.
 */
using System;
using System.Collections.Generic;
using Characters;
using HarmonyLib;
using UnityEngine;

namespace ZalmeZo
{
    internal static class Patch_ManeOfBeastKing
    {
        /// <summary>
        /// Hits 1 and 2 re-add the ability; hit 3 clears the count instead.
        /// </summary>
        private const int HitsBeforeGone = 3;
        /// <summary>
        /// Hit count per affected character; an entry exists only between the first hit and the
        /// last kept hit.
        /// </summary>
        private static readonly Dictionary<Character, int> _hits = new Dictionary<Character, int>();

        /// <summary>
        /// Set from the Awake patch and read elsewhere, such as by the DarkOmen tick.
        /// </summary>
        internal static Character _player;
        internal static bool Armed;

        private static int _kept;
        private static int _gone;

        /// <summary>
        /// Rebuilds the map only when some key is null, has no health, is dead or throws on access;
        /// otherwise it returns without allocating.
        /// </summary>
        internal static void PruneDead()
        {
            if (_hits.Count == 0) return;
            List<KeyValuePair<Character, int>> alive = null;
            bool dead = false;
            foreach (var kv in _hits)
            {
                bool ok = false;
                try { ok = kv.Key != null && kv.Key.health != null && !kv.Key.health.dead; }
                catch { }
                if (ok) (alive ?? (alive = new List<KeyValuePair<Character, int>>())).Add(kv);
                else dead = true;
            }
            if (!dead) return;
            // Clears and re-adds rather than removing inside the foreach, which would invalidate
            // the enumerator.
            _hits.Clear();
            if (alive != null)
                for (int i = 0; i < alive.Count; i++) _hits[alive[i].Key] = alive[i].Value;
        }

        internal static void OnPlayerAwaken(Character __instance)
        {
            try
            {
                if (__instance == null) return;
                _player = __instance;
                D.Line("[BEAST] 兽王鬃毛：watching player '" + __instance.name + "'，印记要受 " + HitsBeforeGone + " 次攻击才消失");
                // Also hands the player to the grail patch.
                Patch_MiracleGrail_ApplyTwice.OnPlayerAwaken(__instance);
            }
            catch (Exception e) { D.Warn("[BEAST] OnPlayerAwaken 异常: " + e.Message); }
        }

        internal static void Install(Harmony h)
        {
            try
            {
                var t = typeof(Characters.Abilities.Items.ManeOfBeastKing.Debuff.Instance);
                // Prefers the overload taking two Damage values by reference and a double, then
                // falls back to any method of that name; if neither is found, the patch is skipped
                // and candidates are logged.
                var m = AccessTools.Method(t, "OnTookDamage", new Type[] { typeof(Damage).MakeByRefType(), typeof(Damage).MakeByRefType(), typeof(double) })
                        ?? AccessTools.Method(t, "OnTookDamage");
                if (m == null)
                {
                    D.Warn("[BEAST] Debuff.Instance.OnTookDamage 未找到 -> 印记次数改动未生效。候选方法：");
                    DumpCandidates(t);
                    return;
                }
                var post = AccessTools.Method(typeof(Patch_ManeOfBeastKing), "KeepMarkAlive");
                h.Patch(m, null, new HarmonyMethod(post), null, null, null);
                D.Line("[BEAST][PATCHED] " + m.DeclaringType.FullName + "::" + m.Name + "（印记需受 " + HitsBeforeGone + " 次攻击才消失）");
            }
            catch (Exception e) { D.Warn("[BEAST] Install 异常: " + e.Message); }
        }

        /// <summary>
        /// Logs each instance method along the base chain whose name contains Took or Damage, with
        /// its parameter types, to help find the right target.
        /// </summary>
        private static void DumpCandidates(Type t)
        {
            try
            {
                for (Type cur = t; cur != null && cur != typeof(object); cur = cur.BaseType)
                {
                    foreach (var mi in cur.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly))
                    {
                        if (mi.Name.IndexOf("Took", StringComparison.OrdinalIgnoreCase) < 0
                            && mi.Name.IndexOf("Damage", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        string ps = "";
                        var pa = mi.GetParameters();
                        for (int i = 0; i < pa.Length; i++) ps += (i > 0 ? ", " : "") + pa[i].ParameterType.Name;
                        D.Line("[BEAST]   候选 " + cur.Name + "::" + mi.Name + "(" + ps + ")");
                    }
                }
            }
            catch { }
        }

        [HarmonyPostfix]
        private static void KeepMarkAlive(Characters.Abilities.Items.ManeOfBeastKing.Debuff.Instance __instance)
        {
            try
            {
                if (__instance == null || _player == null) return;
                if (!Armed) return;
                if (GearMod.Enabled == null || !GearMod.Enabled.Value) return;

                var owner = __instance.owner;
                var ability = __instance.ability;
                if (owner == null || ability == null) return;

                int cur;
                // The first hit stores 1 and the second stores 2; the third reaches HitsBeforeGone
                // and removes the entry.
                int c = _hits.TryGetValue(owner, out cur) ? cur + 1 : 1;
                if (c >= HitsBeforeGone)
                {
                    _hits.Remove(owner);
                    _gone++;
                    if (_gone <= 10 || _gone % 50 == 0)
                        D.Line("[BEAST] '" + owner.name + "' 第 " + c + " 次攻击 -> 印记消失（累计消失 " + _gone + " 次）");
                    return;
                }
                _hits[owner] = c;
                // Re-adds the same ability to the owner; a failure here is ignored, so the count
                // still advances.
                try { owner.ability.Add(ability); } catch { }
                _kept++;
                if (_kept <= 10 || _kept % 50 == 0)
                    D.Line("[BEAST] '" + owner.name + "' 第 " + c + " 次攻击 -> 印记保留（还需 " + (HitsBeforeGone - c) + " 次，累计保留 " + _kept + " 次）");
            }
            catch (Exception e) { D.Warn("[BEAST] KeepMarkAlive 异常: " + e.Message); }
        }
    }
}
