/*
 * Overrides the heal amount of player kill abilities whose OnKilled trigger attack key contains
 * "Predation", choosing the amount from the current WereWolf weapon tier. Install resolves the
 * reflected fields and patches OperationByTrigger.Instance.OnTriggered with Prefix only when every
 * required piece is present. Prefix then filters by owner, trigger type and key, and WriteAmount
 * rewrites each Heal operation of that ability before the original method body runs.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Characters;
using Characters.Abilities;
using Characters.Abilities.Triggers;
using Characters.Operations.Health;
using UnityEngine;

namespace ZalmeZo
{
    internal static class Patch_Werewolf_PredationHeal
    {
        /// <summary>
        /// Looked up once on OnKilled and read from the inner trigger each time Prefix runs.
        /// </summary>
        private static FieldInfo _fAttackKey;   // OnKilled._attackKey (trigger instance)
        private static FieldInfo _fHealAmount;  // Heal._amount
        /// <summary>
        /// Resolved from the runtime type of Heal._amount, so it depends on _fHealAmount being
        /// found first.
        /// </summary>
        private static FieldInfo _fAmountValue; // Heal.Amount._value
        private static FieldInfo _fHealType;    // Heal._type
        /// <summary>
        /// Resolved lazily in Prefix from the trigger wrapper's type and then reused.
        /// </summary>
        private static FieldInfo _fInnerTrigger; // OnKilledComponent._trigger
        private static int _log, _err;

        internal static void Install(Harmony h)
        {
            try
            {
                var t = typeof(OperationByTrigger.Instance);
                var mtOn = AccessTools.Method(t, "OnTriggered", Type.EmptyTypes);
                var pre = AccessTools.Method(typeof(Patch_Werewolf_PredationHeal), "Prefix", new Type[] { t });

                // FindField walks base classes because GetField with NonPublic does not return
                // private fields declared on a base type.
                _fAttackKey = FindField(typeof(OnKilled), "_attackKey");
                var th = typeof(Heal);
                _fHealAmount = FindField(th, "_amount");
                _fHealType = FindField(th, "_type");
                if (_fHealAmount != null) _fAmountValue = FindField(_fHealAmount.FieldType, "_value");

                // Any missing piece leaves the game's behaviour untouched instead of installing a
                // prefix that could only fail.
                if (mtOn == null || pre == null || _fAttackKey == null || _fHealAmount == null ||
                    _fHealType == null || _fAmountValue == null)
                {
                    D.Err("[WOLF] 缺件 —— 捕食回血改写未安装（target=" + (mtOn != null) + ", pre=" + (pre != null) +
                          ", key=" + (_fAttackKey != null) + ", amount=" + (_fHealAmount != null) + "/" + (_fAmountValue != null) +
                          ", type=" + (_fHealType != null) + "）");
                    return;
                }
                h.Patch(mtOn, prefix: new HarmonyMethod(pre));
                D.Line("[WOLF][PATCHED] OperationByTrigger::OnTriggered（捕食击杀回血 1/2/3/5）");
            }
            catch (Exception e) { D.Err("[WOLF] 捕食回血 Install 异常: " + e); }
        }

        private static void Prefix(OperationByTrigger.Instance __instance)
        {
            if (__instance == null) return;
            var owner = __instance.owner;
            if (owner == null) return;
            // Owners without player components, or whose property throws, are skipped.
            try { if (owner.playerComponents == null) return; } catch { return; } // 只改玩家的技能, 不动召唤物/敌人

            // Zero from AmountFor means the current weapon is not a WereWolf weapon, so nothing is
            // rewritten.
            int amount = AmountFor(owner);
            if (amount <= 0) return;

            var ab = __instance.ability;   // OperationByTrigger
            if (ab == null || ab.operations == null) return;
            try
            {
                object trWrapper = ab.trigger;        // OnKilledComponent (组件, 不是 OnKilled)
                if (trWrapper == null) return;
                var wt = trWrapper.GetType();
                // An exact type match: subclasses of OnKilledComponent are not accepted.
                if (wt != typeof(OnKilledComponent)) return;      // 只认「击杀触发」
                if (_fInnerTrigger == null) _fInnerTrigger = FindField(wt, "_trigger");
                if (_fInnerTrigger == null) return;
                var tr = _fInnerTrigger.GetValue(trWrapper);
                if (!(tr is OnKilled kt)) return;
                var key = _fAttackKey.GetValue(kt) as string;
                // The key match ignores case, so "predation" in any casing qualifies.
                if (string.IsNullOrEmpty(key) || key.IndexOf("Predation", StringComparison.OrdinalIgnoreCase) < 0) return; // 只认捕食类击杀

                int n = 0;
                // Every Heal among the operations receives the same amount; other operation types
                // are skipped.
                for (int i = 0; i < ab.operations.Length; i++)
                {
                    var heal = ab.operations[i] as Heal;
                    if (heal == null) continue;
                    if (WriteAmount(heal, amount)) n++;
                }
                if (n > 0) { if (_log++ < 10) D.Line("[WOLF] 捕食击杀回血 → " + amount + "（" + owner.name + "）"); }
            }
            catch (Exception e) { if (_err++ < 5) D.Err("[WOLF] 捕食回血改写异常: " + e.Message); }
        }

        private static bool WriteAmount(Heal heal, int amount)
        {
            try
            {
                // The heal type is set to the enum member with underlying value 1, built through
                // Enum.ToObject from the field's own type.
                _fHealType.SetValue(heal, Enum.ToObject(_fHealType.FieldType, 1));
                // If Amount is a value type, GetValue returns a boxed copy, so the edited box must
                // be written back two lines below or the change would be lost.
                var amt = _fHealAmount.GetValue(heal);                            // Amount (struct, boxed)
                if (amt == null) return false;
                _fAmountValue.SetValue(amt, (float)amount);
                _fHealAmount.SetValue(heal, amt);
                return true;
            }
            catch { return false; }
        }

        private static int AmountFor(Character c)
        {
            var w = Dominator.CurrentWeapon(c);
            string nm = w != null ? w.name : null;
            if (string.IsNullOrEmpty(nm)) return 0;
            // Specific tiers are checked before the bare "WereWolf" match, which would otherwise
            // catch every tier; for example, "werewolf_4" returns 5 and "WereWolf_1" falls through
            // to 1.
            if (nm.IndexOf("WereWolf_2", StringComparison.OrdinalIgnoreCase) >= 0) return 2;
            if (nm.IndexOf("WereWolf_3", StringComparison.OrdinalIgnoreCase) >= 0) return 3;
            if (nm.IndexOf("WereWolf_4", StringComparison.OrdinalIgnoreCase) >= 0) return 5;
            if (nm.IndexOf("WereWolf", StringComparison.OrdinalIgnoreCase) >= 0) return 1;
            return 0;
        }

        private static FieldInfo FindField(Type t, string name)
        {
            // Stops at object; returns the first field with that name found from the most derived
            // type upward, or null.
            for (var x = t; x != null && x != typeof(object); x = x.BaseType)
            {
                var fi = x.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (fi != null) return fi;
            }
            return null;
        }
    }
}
