/*
 * Gives slash attacks under an object whose name contains HorribleBladeShards_Slash a 10% chance
 * to wound on hit. TryBind runs from both Awake and each Run of SweepAttack, checks up to ten
 * names up the transform chain, and subscribes OnHit once per instance ID. The Run prefix and
 * postfix also forward to UpgradeLastPresentMod. Non-matching instances are remembered only when
 * they are checked from Run.
 */
using System;
using System.Collections.Generic;
using Characters;
using Characters.Abilities;
using Characters.Operations.Attack;
using HarmonyLib;
using UnityEngine;

namespace ZalmeZo
{
    [HarmonyPatch]
    internal static class Patch_Shard_WoundChance
    {
        internal const int Chance = 10;
        private const int MaxDepth = 10;
        /// <summary>
        /// Instance IDs already subscribed; never capped, so a bound instance is passed over
        /// quickly on every run.
        /// </summary>
        private static readonly HashSet<int> _bound = new HashSet<int>();
        private static readonly HashSet<int> _notOurs = new HashSet<int>();
        /// <summary>
        /// Status request built on the first successful roll and reused afterward.
        /// </summary>
        private static CharacterStatus.ApplyInfo _wound;
        private const int MemoCap = 4096;
        /// <summary>
        /// Count of bound attacks, used to throttle the log.
        /// </summary>
        private static int _armed;
        private static int _applied;
        internal static bool Armed;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SweepAttack), "Awake")]
        private static void Postfix(SweepAttack __instance)
        {
            TryBind(__instance, false);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SweepAttack), "Run", new Type[] { typeof(Character) })]
        private static void RunPrefix(SweepAttack __instance)
        {
            Perf.Inc(3);
            UpgradeLastPresentMod.OnSweepRun(__instance);
            TryBind(__instance, true);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SweepAttack), "Run", new Type[] { typeof(Character) })]
        private static void RunPostfix(SweepAttack __instance)
        {
            UpgradeLastPresentMod.OnSweepRunPost(__instance);
        }

        private static void TryBind(SweepAttack inst, bool fromRun)
        {
            try
            {
                // Unlike the other patches, a missing setting does not stop binding; only an
                // explicit false does.
                if (GearMod.Enabled != null && !GearMod.Enabled.Value) return;
                if (inst == null) return;
                // Awake binds whether or not the patch is armed; Run binds only when it is.
                if (fromRun && !Armed) return;

                int id = inst.GetInstanceID();
                if (_bound.Contains(id)) return;
                if (fromRun && _notOurs.Contains(id)) return;

                Transform tr = inst.transform;
                bool ours = false;
                for (int i = 0; tr != null && i < MaxDepth; i++, tr = tr.parent)
                {
                    string nm = tr.name;
                    if (!string.IsNullOrEmpty(nm) && nm.IndexOf("HorribleBladeShards_Slash", StringComparison.Ordinal) >= 0) { ours = true; break; }
                }
                if (!ours)
                {
                    if (fromRun && _notOurs.Count < MemoCap) _notOurs.Add(id);
                    return;
                }

                // Removing before adding keeps a single subscription even if the same instance is
                // bound again.
                inst.onHit -= OnHit;
                inst.onHit += OnHit;
                _bound.Add(id);
                _armed++;

                if (_armed <= 3 || _armed % 20 == 0)
                    D.Line("[SHARD] 恐怖刀刃碎片：已挂 " + Chance + "% 创伤判定（挥砍实体 " + _armed + " 个，来自 " + (fromRun ? "Run" : "Awake") + "）");
            }
            catch (Exception e)
            {
                GearMod.TickError(fromRun ? "ShardWound.Bind.Run" : "ShardWound.Bind.Awake", e);
            }
        }

        private static void OnHit(Target target, ref Damage damage)
        {
            try
            {
                if (target == null) return;
                Character victim = target.character;
                if (victim == null) return;
                Character attacker = damage.attacker.character;
                if (attacker == null) return;

                // Rolls Chance percent per hit, so about one hit in ten tries to wound.
                if (!MMMaths.PercentChance(Chance)) return;

                if (_wound == null)
                    _wound = new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Wound);
                // Only counts when the status is actually given.
                if (!attacker.GiveStatus(victim, _wound)) return;

                _applied++;
                if (GearMod.Diag != null && GearMod.Diag.Value &&
                    (_applied <= 10 || _applied % 100 == 0))
                    D.Line("[SHARD] 恐怖刀刃碎片 触发创伤 " + victim.name + "（累计 " + _applied + " 次）");
            }
            catch (Exception e) { GearMod.TickError("ShardWound.OnHit", e); }
        }
    }
}
