/*
 * Decides whether a character's current weapon, as returned by Dominator.CurrentWeapon, is a given
 * skeleton sword by comparing its object name, with any "(Clone)" suffix cut off, against the
 * wanted name.
 */
using System;
using Characters;
using Characters.Gear.Weapons;

namespace ZalmeZo
{
    /// <summary>骷髅剑 4 世（Skeleton_Sword_4）的判定，供创伤立即流血（Patch_SkeletonSword4_WoundBleed）等使用。</summary>
    internal static class Sword4Helper
    {
        private const string Sword4 = "Skeleton_Sword_4";

        /// <summary>
        /// 角色当前武器（变身中取变身武器）是不是 Skeleton_Sword_4；prefab 实例名可能带 "(Clone)"。
        /// 任何一环为空都返回 false。
        /// </summary>
        internal static bool Is4(Character c)
        {
            return Holds(c, Sword4);
        }

        /// <summary>当前武器去掉 "(Clone)" 后与 weaponName 整名相等（骷髅剑 3 世的创伤几率也用它）。</summary>
        internal static bool Holds(Character c, string weaponName)
        {
            Weapon w = Dominator.CurrentWeapon(c);
            if (w == null) return false;
            string n = w.name;
            if (string.IsNullOrEmpty(n)) return false;
            int clone = n.IndexOf("(Clone)", StringComparison.Ordinal);
            // Example: "Skeleton_Sword_4(Clone)" is cut at index 16 to "Skeleton_Sword_4". A name
            // such as "Skeleton_Sword_40" still fails the exact comparison below.
            if (clone >= 0) n = n.Substring(0, clone).Trim();
            return n == weaponName;
        }
    }
}
