/*
 * Turns every upgrade whose name contains ReadyToDie into a single-stack bonus just before
 * UpgradeObject.Attach. Each StackableStatBonus gets every component of its per-stack stat set to
 * 2.0 and its max stack set to 1. Each ModifyDamageStackable gets 1.0 damage per stack and a max
 * stack of 1. Install resolves four private fields into static handles and patches Attach only
 * when all four and Prefix itself are found, so Prefix can use them unchecked. The values are
 * written again on each matching attach, and nothing restores them.
 */
using System;
using System.Reflection;
using Characters;
using Characters.Abilities;
using Characters.Abilities.CharacterStat;
using Characters.Gear.Upgrades;
using HarmonyLib;

namespace ZalmeZo
{
    /// <summary>
    /// 改造·准备赴死（ReadyToDie）：
    ///   1. StackableStatBonus 的 _statPerStack 各分量全设 2、_maxStack 设 1
    ///   2. ModifyDamageStackable 的 _damagePercentByStack 设 1、_maxStack 设 1
    /// 安装方式：Prefix 加在 UpgradeObject::Attach 上，每次 Attach 前都把目标值设回去。
    /// </summary>
    internal static class UpgradeReadyToDieMod
    {
        /// <summary>
        /// Written into each per-stack stat component. Because the max stack is forced to 1, this
        /// single stack is the whole bonus, which MultiplierText shows as 100%.
        /// </summary>
        internal const double Multiplier = 2.0;   // 写进 _statPerStack 各分量的数值
        internal const string MultiplierText = "100%";

        private static FieldInfo _fStatPerStack;
        private static FieldInfo _fMaxStackStat;
        private static FieldInfo _fDmgPerStack;
        private static FieldInfo _fMaxStackDmg;
        /// <summary>
        /// _logged limits the summary to the first matching attach, and _err caps exception reports
        /// at three.
        /// </summary>
        private static bool _logged;
        private static int _err;

        internal static void Install(Harmony h)
        {
            try
            {
                _fStatPerStack = typeof(StackableStatBonus).GetField("_statPerStack", BindingFlags.Instance | BindingFlags.NonPublic);
                _fMaxStackStat = typeof(StackableStatBonus).GetField("_maxStack", BindingFlags.Instance | BindingFlags.NonPublic);
                _fDmgPerStack = typeof(ModifyDamageStackable).GetField("_damagePercentByStack", BindingFlags.Instance | BindingFlags.NonPublic);
                _fMaxStackDmg = typeof(ModifyDamageStackable).GetField("_maxStack", BindingFlags.Instance | BindingFlags.NonPublic);
                // This is the same Attach(Character) overload that the ContractOfDeath and
                // Weakling mods patch. Each adds its own prefix, and Harmony runs all of them.
                var mAttach = AccessTools.Method(typeof(UpgradeObject), "Attach", new[] { typeof(Character) });
                var pre = typeof(UpgradeReadyToDieMod).GetMethod("Prefix", BindingFlags.Static | BindingFlags.NonPublic);
                if (mAttach == null || pre == null || _fStatPerStack == null
                    || _fDmgPerStack == null || _fMaxStackStat == null || _fMaxStackDmg == null)
                {
                    D.Err("[RTD] 缺件 —— 准备赴死改造未安装（m=" + (mAttach != null) + ", pre=" + (pre != null)
                        + ", stat=" + (_fStatPerStack != null) + ", dmg=" + (_fDmgPerStack != null)
                        + ", maxS=" + (_fMaxStackStat != null) + ", maxD=" + (_fMaxStackDmg != null) + "）");
                    return;
                }
                h.Patch(mAttach, prefix: new HarmonyMethod(pre));
                D.Line("[PATCHED] UpgradeObject::Attach —— 准备赴死：受击后 5 秒内 造成/受到伤害增幅 100%");
            }
            catch (Exception e) { D.Err("[RTD] 安装失败：" + e); }
        }

        private static void Prefix(UpgradeObject __instance, Character target)
        {
            try
            {
                // Unlike the ContractOfDeath prefix, this one also skips the attach when the
                // target character is null.
                if (__instance == null || target == null) return;
                string name = __instance.name;
                if (string.IsNullOrEmpty(name) || name.IndexOf("ReadyToDie", StringComparison.Ordinal) < 0) return;

                int nStat = 0, nDmg = 0;
                AbilityComponent[] ahs = __instance.GetComponentsInChildren<AbilityComponent>(true);
                for (int i = 0; i < ahs.Length; i++)
                {
                    if (ahs[i] == null) continue;
                    IAbility ab = ahs[i].ability;
                    if (ab == null) continue;
                    // Each ability is tried as StackableStatBonus first and then, through the
                    // continue, skips the damage check. Anything else is tried as
                    // ModifyDamageStackable, and other types are left alone.
                    StackableStatBonus sb = ab as StackableStatBonus;
                    if (sb != null)
                    {
                        // Each non-null Value reachable through _statPerStack has its value set to
                        // 2.0, while its category and kind stay as the upgrade defined them.
                        Characters.Stat.Values v = _fStatPerStack.GetValue(sb) as Characters.Stat.Values;
                        if (v != null && v.values != null)
                        {
                            for (int k = 0; k < v.values.Length; k++)
                            {
                                Characters.Stat.Value c = v.values[k];
                                if (c != null) c.value = UpgradeReadyToDieMod.Multiplier;
                            }
                        }
                        // The boxed int must match _maxStack's declared type, or SetValue throws,
                        // and that exception lands in the catch below.
                        _fMaxStackStat.SetValue(sb, 1);
                        nStat++;
                        continue;
                    }
                    ModifyDamageStackable md = ab as ModifyDamageStackable;
                    if (md != null)
                    {
                        // A type mismatch here would also throw after the stat abilities earlier
                        // in the loop were already rewritten, and those writes are not undone.
                        _fDmgPerStack.SetValue(md, 1.0f);
                        _fMaxStackDmg.SetValue(md, 1);
                        nDmg++;
                    }
                }

                // Only the first matching attach is reported. The counts show how many abilities
                // of each kind were rewritten.
                if (!_logged)
                {
                    _logged = true;
                    D.Line("[RTD] 准备赴死已改造：受击后 5 秒内 造成伤害增幅 100% / 受到伤害增幅 100%"
                        + "（StackableStatBonus " + nStat + " 个 / ModifyDamageStackable " + nDmg + " 个，均限 1 层、时长沿用原版 5 秒）");
                }
            }
            catch (Exception ex)
            {
                // At most three exceptions are reported, and Attach still runs afterward.
                if (_err++ < 3) D.Err("[RTD] Prefix 异常：" + ex.Message);
            }
        }
    }
}
