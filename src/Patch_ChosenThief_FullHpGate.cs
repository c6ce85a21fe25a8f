/*
 * Lets the ChosenThiefDaggers instance mark enemies that are below full health, by prefixing its
 * HandleOnGiveDamage and postfixing its map-loaded handler. The prefix keeps, for each daggers
 * instance, a set of character instance IDs it has already handled. On the first hit against a
 * character, a full-health target falls through to the original method, while a damaged target is
 * added straight into the instance's private _targets set and the original is skipped. Later hits
 * on a recorded character skip the original entirely. The map-load postfix empties the shared
 * _done table, so the first-hit rule starts over on each map.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using HarmonyLib;
using Characters;
using Level;
using Instance = Characters.Abilities.Items.ChosenThiefDaggers.Instance;

namespace ZalmeZo
{
    // ============================================================
    // 双剑：对残血敌人也能挂炸弹（取消满血限制）。
    // 做法：
    //   - HandleOnGiveDamage 前缀：每个目标只处理一次（_done 记目标，超过 1024 条清空兜底）；
    //     满血目标交给原方法，残血目标直接并入 _targets 并跳过原方法。
    //   - 换图时清空 _done，首触门槛每图重置。
    // ============================================================
    internal static class Patch_ChosenThief_FullHpGate
    {
        /// <summary>
        /// Each patch has its own try/catch, so failing to find or apply one still lets the other
        /// be installed; both kinds of failure are only logged.
        /// </summary>
        internal static void Install(Harmony h)
        {
            var t = typeof(Instance);

            // 1) 放宽满血门槛：前缀返回 false 时跳过原方法
            try
            {
                var gate = AccessTools.Method(t, "HandleOnGiveDamage", new Type[]
                {
                    typeof(ITarget),
                    typeof(Damage).MakeByRefType()
                }, null);
                // The prefix is resolved by its exact parameter list (instance type, object[]), so
                // Harmony hands it the original arguments as __args, with the ITarget at index 0
                // and the by-ref Damage at index 1.
                var gatePre = AccessTools.Method(typeof(Patch_ChosenThief_FullHpGate), nameof(Prefix), new Type[] { t, typeof(object[]) }, null);
                if (gate == null || gatePre == null)
                {
                    D.Err("[CHOSEN] HandleOnGiveDamage 未找到（method=" + (gate != null) + " prefix=" + (gatePre != null) + "）→ 满血门槛未放宽");
                }
                else
                {
                    h.Patch(gate, prefix: new HarmonyMethod(gatePre));
                    D.Line("[CHOSEN][PATCHED] ChosenThiefDaggers+Instance::HandleOnGiveDamage（取消满血限制）");
                }
            }
            catch (Exception e) { D.Err("[CHOSEN] Install HandleOnGiveDamage 异常: " + e.Message); }

            // 2) 换图清空已触发表
            try
            {
                var mapLoad = AccessTools.Method(t, "LevelManager_onMapLoaded");
                var mapPost = AccessTools.Method(typeof(Patch_ChosenThief_FullHpGate), nameof(OnMapLoadedPostfix));
                if (mapLoad == null || mapPost == null)
                {
                    D.Warn("[CHOSEN] LevelManager_onMapLoaded 未找到 → 换图时已触发表不清空（有 1024 条兜底）");
                }
                else
                {
                    h.Patch(mapLoad, postfix: new HarmonyMethod(mapPost));
                    D.Line("[CHOSEN][PATCHED] ChosenThiefDaggers+Instance::LevelManager_onMapLoaded（换图清空已触发表）");
                }
            }
            catch (Exception e) { D.Err("[CHOSEN] Install LevelManager_onMapLoaded 异常: " + e.Message); }
        }

        /// <summary>
        /// Keyed by daggers instance reference, each value holds Unity instance IDs of characters
        /// that instance has handled; outer entries are only removed when a map loads.
        /// </summary>
        private static readonly Dictionary<object, HashSet<int>> _done = new Dictionary<object, HashSet<int>>();

        // _targets 反射缓存
        private static FieldInfo _targetsField;
        /// <summary>
        /// Counts damaged-target arms for throttled logging: the first five are logged, then every
        /// fiftieth.
        /// </summary>
        private static int _armed;

        // 放宽满血门槛：首触目标时处理一次，处理过的目标跳过原方法
        private static bool Prefix(Instance __instance, object[] __args)
        {
            try
            {
                // Returning true lets the original run, so every bail-out here leaves the game's
                // own behaviour in place; a null Enabled setting counts as enabled.
                if (GearMod.Enabled != null && !GearMod.Enabled.Value) return true;
                if (__instance == null || __args == null || __args.Length < 1) return true;
                var target = __args[0] as ITarget;
                if (target == null || target.character == null) return true;

                // 已处理过的目标直接跳过原方法
                int key = target.character.GetInstanceID();
                HashSet<int> done;
                if (!_done.TryGetValue(__instance, out done))
                {
                    done = new HashSet<int>();
                    _done[__instance] = done;
                }
                // A repeat hit returns false before the size check, so a recorded target never
                // reaches the original again until its set is cleared. When the set already holds
                // more than 1024 IDs it is emptied first; for example, the 1026th distinct target
                // clears the set and starts a new one.
                if (done.Contains(key)) return false;
                if (done.Count > 1024) done.Clear();
                // Once the target is recorded, a health percent of 1 or more (full health) sends
                // it to the original method, which applies its own full-health rule; only lower
                // values continue below.
                done.Add(key);

                // 首触：满血目标交给原方法走自己的逻辑；只有残血目标（健康<100%）跳过原方法。
                // 处理过的目标在上面直接 return false 跳过。
                if (target.character.health.percent >= 1) return true;

                // 残血首触：直接把目标并入 _targets 后跳过原方法体
                if (_targetsField == null) _targetsField = AccessTools.Field(__instance.GetType(), "_targets");
                // The FieldInfo is looked up on the runtime type of the first instance seen and
                // then cached. If the field or set cannot be obtained, the original runs instead,
                // although the target is already recorded in done.
                if (_targetsField == null) return true;
                var targets = _targetsField.GetValue(__instance) as HashSet<Character>;
                if (targets == null) return true;
                targets.Add(target.character);
                _armed++;
                if (_armed <= 5 || (_armed % 50) == 0)
                    D.Line("[CHOSEN] 残血首触：给 " + target.character.name + " 挂炸弹（第 " + _armed + " 次）");
                // Returning false skips the original body, so the damaged target is marked without
                // the full-health check.
                return false;
            }
            catch (Exception e) { GearMod.TickError("ChosenThief.Gate", e); return true; }
        }

        // 换图时清空已触发目标表
        private static void OnMapLoadedPostfix()
        {
            // Clears the tables of every daggers instance at once, not just the one whose handler
            // fired.
            try { _done.Clear(); }
            catch (Exception e) { GearMod.TickError("ChosenThief.MapLoaded", e); }
        }
    }
}
