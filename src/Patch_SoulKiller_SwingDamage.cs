using System;
using System.Collections.Generic;
using Characters;
using HarmonyLib;
using UnityEngine;

namespace ZalmeZo
{
    /// <summary>
    /// Postfix on the AttackDamage.amount getter: while the player holds the Soul Killer, a roll
    /// of an AttackDamage on or below a SoulKiller object is doubled, so the swing's 8-12 becomes
    /// 16-24.
    /// </summary>
    // 斩魂者：挥击伤害 2 倍（8~12 → 16~24）
    [HarmonyPatch(typeof(AttackDamage), nameof(AttackDamage.amount), MethodType.Getter)]
    internal static class Patch_SoulKiller_SwingDamage
    {
        private const string PrefabName = "SoulKiller";
        private const float Mult = 2f;
        private const int CacheCap = 512;

        // 持有斩魂者时为 true（GearMod.RefreshWeaponArmed 设置）。
        internal static bool Armed;

        // AttackDamage 的 transform 实例 ID → 是否属于斩魂者
        private static readonly Dictionary<int, bool> _mine = new Dictionary<int, bool>();
        private static int _log, _err;

        private static void Postfix(AttackDamage __instance, ref float __result)
        {
            // Checked first, so every other AttackDamage roll costs one bool read.
            if (!Armed) return;
            try
            {
                if (__instance == null || !IsSoulKiller(__instance.transform)) return;
                __result *= Mult;
                if (_log++ < 5) D.Line("[SOULKILLER] 挥击伤害 x" + Mult.ToString("0") + " → " + __result.ToString("0.#"));
            }
            catch (Exception e) { if (_err++ < 3) D.Err("[SOULKILLER] amount Postfix 异常: " + e.Message); }
        }

        /// <summary>
        /// True when the transform or one of its 8 nearest ancestors is named SoulKiller (a
        /// "(Clone)" suffix allowed). The answer is cached per instance ID; the cache is emptied
        /// when it reaches CacheCap.
        /// </summary>
        private static bool IsSoulKiller(Transform t)
        {
            if (t == null) return false;
            int id = t.GetInstanceID();
            bool hit;
            if (_mine.TryGetValue(id, out hit)) return hit;
            hit = false;
            for (int i = 0; i < 9 && t != null; i++, t = t.parent)
            {
                string n = t.name;
                if (!string.IsNullOrEmpty(n) && n.StartsWith(PrefabName, StringComparison.Ordinal)) { hit = true; break; }
            }
            if (_mine.Count >= CacheCap) _mine.Clear();
            _mine[id] = hit;
            return hit;
        }
    }
}
