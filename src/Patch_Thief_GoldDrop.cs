/*
 * Rewrites a thief gold-drop operation's private amount and chance fields just before it runs, so
 * each drop follows the owner's current weapon. On its first call, Prefix looks up the private
 * fields by reflection. It then checks that the instance has the expected count and amount, asks
 * AmountFor and ChanceFor for target values, and writes only the values that differ. Every amount
 * written stays within 2..5, so a later run after a weapon swap passes the same range check and is
 * rewritten again.
 */
using System;
using System.Reflection;
using Characters;
using Characters.Abilities;
using Characters.Gear.Weapons;
using HarmonyLib;
using UnityEngine;

namespace ZalmeZo
{
    /// <summary>
    /// 小偷击杀掉落金币（`SpawnThiefGoldAtTarget.Run`）：按当前武器名改掉落枚数与概率。
    ///   · 枚数：Thief_2 → 3、Thief_3 → 4、Thief_4 → 5，其余保持 2；
    ///   · 概率 `_possibility`：Thief_3 / Thief_4 → 20，其余 10（取不到武器时 20）。
    /// 只改 `_count == 1` 且 `_amount` 在 2..5 的实例。
    /// </summary>
    [HarmonyPatch(typeof(Characters.Operations.Customs.SpawnThiefGoldAtTarget), "Run",
        new[] { typeof(Characters.Character), typeof(Characters.Character) })]
    internal static class Patch_Thief_GoldDrop
    {
        // The base drop count, and also the low end of the 2..5 amount range that Prefix accepts.
        internal const int VanillaGold = 2;
        internal const int HighChance = 20;

        // These are looked up on the first Prefix call. _fChance may stay null, in which case only
        // the amount is changed.
        private static FieldInfo _fAmount, _fCount, _fChance;
        private static bool _fieldsResolved;
        // Counts caught exceptions; only the first three are passed to D.Warn.
        private static int _warned;
        // Holds the key of the last logged change, so a new line is logged only when the amount,
        // chance or weapon name differs from the previous one.
        private static string _lastLog;

        /// <summary>当前武器 → 改成几枚。</summary>
        internal static int AmountFor(Characters.Character p)
        {
            try
            {
                var w = Dominator.CurrentWeapon(p);
                if (w == null || string.IsNullOrEmpty(w.name)) return VanillaGold;
                string n = w.name;
                // These are ordinal, case-sensitive substring tests, checked from Thief_4
                // downward, and the first match wins.
                if (n.IndexOf("Thief_4", StringComparison.Ordinal) >= 0) return 5;
                if (n.IndexOf("Thief_3", StringComparison.Ordinal) >= 0) return 4;
                if (n.IndexOf("Thief_2", StringComparison.Ordinal) >= 0) return 3;
            }
            catch { }
            // Reached when no name matches or the lookup throws; for example, a name containing
            // only "Thief_1" gives 2.
            return VanillaGold;
        }

        /// <summary>当前武器 → 掉落概率 %。Thief_3/Thief_4 = 20；其余 = 10。</summary>
        internal static int ChanceFor(Characters.Character p)
        {
            try
            {
                var w = Dominator.CurrentWeapon(p);
                if (w == null || string.IsNullOrEmpty(w.name)) return HighChance;
                string n = w.name;
                if (n.IndexOf("Thief_4", StringComparison.Ordinal) >= 0) return HighChance;
                if (n.IndexOf("Thief_3", StringComparison.Ordinal) >= 0) return HighChance;
                // Any other named weapon, thief or not, gets 10, which is lower than the 20 used
                // when no weapon is found.
                return 10;
            }
            catch { return HighChance; }
        }

        // Harmony runs this before the original Run, so the rewritten fields already apply to the
        // current drop.
        [HarmonyPrefix]
        private static void Prefix(Characters.Operations.Customs.SpawnThiefGoldAtTarget __instance,
                                   Characters.Character owner)
        {
            try
            {
                if (__instance == null || owner == null) return;
                if (!_fieldsResolved)
                {
                    // Set before the lookups so the lookup happens only once; if it fails, the
                    // patch stays inactive for the rest of the session.
                    _fieldsResolved = true;
                    var t = typeof(Characters.Operations.Customs.SpawnThiefGoldAtTarget);
                    _fAmount = t.GetField("_amount", BindingFlags.NonPublic | BindingFlags.Instance);
                    _fCount = t.GetField("_count", BindingFlags.NonPublic | BindingFlags.Instance);
                    _fChance = t.GetField("_possibility", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (_fAmount == null || _fCount == null)
                        D.Warn("[THF] `SpawnThiefGoldAtTarget` 的 `_amount`/`_count` 没找到 → 掉落金币保持原版");
                }
                if (_fAmount == null || _fCount == null) return;

                object cObj = _fCount.GetValue(__instance);
                // The count field must box an int equal to 1; otherwise the instance is left
                // untouched.
                if (!(cObj is int) || (int)cObj != 1) return;            // 只认我们熟悉的形状

                object aObj = _fAmount.GetValue(__instance);
                if (!(aObj is int)) return;
                int cur = (int)aObj;
                int newAmt = AmountFor(owner);
                int newChance = ChanceFor(owner);
                // The range 2..5 covers the stock value and every value AmountFor writes. For
                // example, cur is 5 after a Thief_4 run; if the owner now holds Thief_2, newAmt is
                // 3 and the field is rewritten.
                if (cur < VanillaGold || cur > VanillaGold + 3) return;  // 只认 2..5
                bool changed = false;
                if (newAmt != cur) { _fAmount.SetValue(__instance, newAmt); changed = true; }
                int oldChance = -1;
                // Chance is read and written only when its field exists and holds an int.
                // Otherwise oldChance stays -1, which leaves the chance part out of the log line.
                if (_fChance != null && _fChance.GetValue(__instance) is int oc)
                { oldChance = oc; if (oc != newChance) { _fChance.SetValue(__instance, newChance); changed = true; } }
                if (!changed) return;
                string wn = "";
                try { var w = Dominator.CurrentWeapon(owner); if (w != null) wn = w.name; } catch { }
                // Example key: "4/20/" followed by the weapon name.
                string key = newAmt + "/" + newChance + "/" + wn;
                if (key != _lastLog)
                {
                    _lastLog = key;
                    D.Line("[THF] 被动掉落：金币 " + cur + "→" + newAmt
                        + (oldChance >= 0 ? "、概率 " + oldChance + "%→" + newChance + "%" : "")
                        + "（武器 " + wn + "）");
                }
            }
            catch (Exception e)
            {
                if (_warned++ < 3) D.Warn("[THF] 掉落金币改写异常：" + e.Message);
            }
        }
    }
}
