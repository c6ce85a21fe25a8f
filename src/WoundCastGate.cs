/*
 * Tracks, for each player character, whether the motions it is currently running belong to a
 * skill. AllowWound then grants a wound at most once per enemy within each such run.
 * DoMotionPrefix, a Harmony prefix on Character.DoMotion, starts a new run with a fresh cast
 * number when none is active, ORs in each motion's skill flag and hooks the motion's end and
 * cancel events. OnMotionEnd closes the run when its last tracked motion finishes. AllowWound also
 * discards or refuses runs that have gone quiet for too long.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Characters;
using Characters.Actions;
using Characters.Gear.Items;
using Characters.Gear.Synergy.Inscriptions;
using Characters.Operations;
using Characters.Operations.Attack;

namespace ZalmeZo
{
    /// <summary>
    /// 创伤施放门控：记录玩家当前动作（一组连续的 Motion）是否属于技能，
    /// 同一次施放内每个敌人只允许施加一次创伤；非技能动作、动作结束或超时则不允许。
    /// </summary>
    internal static class WoundCastGate
    {
        /// <summary>
        /// Shared across all players. Each new run takes the next value, so no two runs get the
        /// same number.
        /// </summary>
        private static int _counter;

        private static readonly Dictionary<int, PState> _ps = new Dictionary<int, PState>();
        private static readonly HashSet<int> _subs = new HashSet<int>();

        private sealed class PState
        {
            public int cast;
            public bool running;
            public bool skill;
            public float lastBump;
            /// <summary>
            /// Instance IDs of the motions started in this run that have not ended yet. The run
            /// ends when this set empties.
            /// </summary>
            public readonly HashSet<int> motions = new HashSet<int>();
            /// <summary>
            /// Maps a victim's instance ID to the cast number of the run that last wounded it. A
            /// match with the current cast means the victim was already wounded in this run.
            /// </summary>
            public readonly Dictionary<int, int> applied = new Dictionary<int, int>();
        }

        internal static void Install(HarmonyLib.Harmony h)
        {
            try
            {
                System.Reflection.MethodInfo m = HarmonyLib.AccessTools.Method(
                    typeof(Characters.Character), "DoMotion",
                    new System.Type[] { typeof(Characters.Actions.Motion), typeof(float) });
                System.Reflection.MethodInfo p = HarmonyLib.AccessTools.Method(
                    typeof(WoundCastGate), "DoMotionPrefix",
                    new System.Type[] { typeof(Characters.Character), typeof(Characters.Actions.Motion) });
                if (m == null || p == null)
                {
                    D.Err("[WCG] 找不到 DoMotion —— 创伤施放门控未安装");
                    return;
                }
                h.Patch(m, new HarmonyLib.HarmonyMethod(p));
                D.Line("[WCG][PATCHED] Character::DoMotion（创伤施放门控；目标方法已占用，去重不增计数）");
            }
            catch (Exception ex) { D.Err("[WCG] 安装失败: " + ex); }
        }

        private static PState Get(int pid)
        {
            PState st;
            if (!_ps.TryGetValue(pid, out st))
            {
                st = new PState();
                // With more than eight tracked players, the whole table is dropped before the new
                // one is added, so other characters start again from fresh state.
                if (_ps.Count > 8) _ps.Clear();
                _ps[pid] = st;
            }
            return st;
        }

        internal static void ResetFor(Characters.Character ch)
        {
            try
            {
                if (ch == null) return;
                PState st;
                if (_ps.TryGetValue(ch.GetInstanceID(), out st))
                {
                    st.running = false;
                    st.skill = false;
                    st.motions.Clear();
                    st.applied.Clear();
                }
            }
            catch { }
        }

        private static void DoMotionPrefix(Characters.Character __instance, Characters.Actions.Motion motion)
        {
            try
            {
                if (__instance == null || motion == null || __instance.playerComponents == null) return;
                if (!Dominator.LastPlayerWasDom) return;

                PState st = Get(__instance.GetInstanceID());
                bool isSkill = false;
                try
                {
                    Characters.Actions.Action action = motion.action;
                    isSkill = action != null && action.type == Characters.Actions.Action.Type.Skill;
                }
                catch { }

                // Example: a skill whose first motion starts while idle gets cast 5 with skill
                // true. A follow-up motion before it ends keeps cast 5 and, even if it is not a
                // skill, cannot clear the flag.
                if (!st.running)
                {
                    st.running = true;
                    st.cast = ++_counter;
                    st.skill = isSkill;
                }
                else
                {
                    st.skill |= isSkill;
                }
                st.lastBump = Time.time;
                st.motions.Add(motion.GetInstanceID());
                SubscribeEnd(__instance, motion);
            }
            catch (Exception ex)
            {
                if (D.Once("wcg_err")) D.Err("[WCG] Prefix 异常：" + ex.Message);
            }
        }

        private static void SubscribeEnd(Characters.Character ch, Characters.Actions.Motion motion)
        {
            int mid = motion.GetInstanceID();
            // Handlers are attached at most once per motion instance ID. Once the set exceeds 1024
            // entries it is emptied, and motions seen again are subscribed again.
            if (!_subs.Add(mid)) return;
            if (_subs.Count > 1024) _subs.Clear();

            System.Action onDone = () => OnMotionEnd(ch, mid);
            motion.onEnd += onDone;
            motion.onCancel += onDone;
        }

        private static void OnMotionEnd(Characters.Character ch, int mid)
        {
            try
            {
                if (ch == null || ch.playerComponents == null) return;
                PState st = Get(ch.GetInstanceID());
                // Remove returns false for an ID that is not in the current run, such as one left
                // over from a run that was already reset. That stale event therefore does not end
                // the newer run.
                if (st.motions.Remove(mid) && st.motions.Count == 0)
                {
                    st.running = false;
                    st.skill = false;
                }
            }
            catch { }
        }

        internal static bool AllowWound(Characters.Character player, Characters.Character victim)
        {
            try
            {
                if (player == null || victim == null) return false;

                PState st = Get(player.GetInstanceID());
                float since = Time.time - st.lastBump;
                // After more than 10 seconds without a DoMotion the run is discarded outright.
                // Between 5 and 10 seconds it is kept but refuses wounds.
                if (st.running && since > 10f)
                {
                    st.running = false;
                    st.skill = false;
                    st.motions.Clear();
                }
                if (!st.running || since > 5f) return false;
                if (!st.skill) return false;

                int vid = victim.GetInstanceID();
                int lastCast;
                // Example: a victim first hit in cast 7 is recorded as 7 and allowed. A second hit
                // in cast 7 is refused, and a hit in cast 8 is allowed again.
                if (st.applied.TryGetValue(vid, out lastCast) && lastCast == st.cast) return false;
                if (st.applied.Count > 256) st.applied.Clear();
                st.applied[vid] = st.cast;
                return true;
            }
            catch (Exception ex)
            {
                if (D.Once("wcg_err2")) D.Err("[WCG] AllowWound 异常：" + ex.Message);
                // An exception here allows the wound rather than blocking it.
                return true;
            }
        }
    }

}
