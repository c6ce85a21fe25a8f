/*
 * Cuts the cooldown of actions whose object name starts with FlameBoots and lacks Polymorph from
 * 20 s to 10 s. The Awake postfix handles each action as it wakes, and Tick runs the same Apply
 * every second over all actions, active or not, on the last player's current weapon. Both paths go
 * through Apply, and a second run of Apply on the same action changes nothing further.
 */
using System;
using System.Reflection;
using Characters;
using Characters.Cooldowns;
using Characters.Gear.Weapons;
using HarmonyLib;
using Action = Characters.Actions.Action;

namespace ZalmeZo
{
    /// <summary>
    /// 火焰靴技能（FlameBoots*，变身版 Polymorph 除外）冷却 20 秒 → 10 秒。
    /// Action::Awake 后缀：技能生成时改冷却；Tick（每秒）：当前武器上的火焰靴技能再改一遍，
    /// 已在转的冷却剩余超过 10 秒的截到 10 秒。
    /// </summary>
    internal static class Patch_GhostRider_FlameBootsCooldown
    {
        private const string SkillPrefix = "FlameBoots";
        private const float VanillaCooldown = 20f;
        private const float ModCooldown = 10f;

        /// <summary>
        /// _log caps the rewrite message at eight lines and _err caps Awake errors at three.
        /// </summary>
        private static int _log;
        private static int _err;

        internal static void Install(Harmony h)
        {
            try
            {
                MethodInfo awake = AccessTools.Method(typeof(Action), "Awake");
                MethodInfo post = AccessTools.Method(typeof(Patch_GhostRider_FlameBootsCooldown), nameof(Postfix));
                if (awake == null || post == null)
                {
                    D.Err("[FLAMEBOOTS] 缺件 —— 火焰靴冷却未改（awake=" + (awake != null) + ", post=" + (post != null) + "）");
                    return;
                }
                h.Patch(awake, postfix: new HarmonyMethod(post));
                D.Line("[FLAMEBOOTS][PATCHED] Action::Awake（火焰靴技能冷却 " + VanillaCooldown + " 秒 → " + ModCooldown + " 秒，变身版除外）");
            }
            catch (Exception e) { D.Err("[FLAMEBOOTS] Install 异常: " + e); }
        }

        private static void Postfix(Action __instance)
        {
            try { Apply(__instance); }
            catch (Exception e) { if (_err++ < 3) D.Err("[FLAMEBOOTS] Awake Postfix 异常: " + e.Message); }
        }

        /// <summary>每秒：最近的玩家当前武器（含未激活子物体）上的火焰靴技能。</summary>
        internal static void Tick()
        {
            Weapon w = Dominator.CurrentWeapon(Dominator.LastPlayer);
            if (w == null) return;
            // The true argument also reaches actions under inactive objects, whose Awake may not
            // have run yet.
            foreach (Action a in w.GetComponentsInChildren<Action>(true)) Apply(a);
        }

        /// <summary>
        /// Only a time cooldown of exactly 20 s is rewritten; after that it reads 10 and is left
        /// alone. A running cooldown with more than 10 s left is cut to 10 s.
        /// </summary>
        private static void Apply(Action a)
        {
            if (a == null || !IsFlameBoots(a)) return;
            CooldownSerializer cd = a.cooldown;
            // Only time cooldowns are touched; any other cooldown type is left as is.
            if (cd == null || cd.type != CooldownSerializer.Type.Time) return;
            Characters.Cooldowns.Time t = cd.time;
            if (t == null) return;
            if (t.cooldownTime == VanillaCooldown)
            {
                t.cooldownTime = ModCooldown;
                if (_log++ < 8) D.Line("[FLAMEBOOTS] " + a.gameObject.name + " 冷却 " + VanillaCooldown + " → " + ModCooldown + " 秒");
            }
            // Example: an action started under the old 20 s value with 17 s left is cut to 10 s;
            // one with 6 s left keeps 6 s.
            if (t.cooldownTime == ModCooldown && t.remainTime > ModCooldown) t.remainTime = ModCooldown;
        }

        /// <summary>动作物体名以 FlameBoots 开头且不含 Polymorph。</summary>
        private static bool IsFlameBoots(Action a)
        {
            string n = a.gameObject.name;
            // Ordinal, case-sensitive checks; an empty name never matches.
            return !string.IsNullOrEmpty(n)
                && n.StartsWith(SkillPrefix, StringComparison.Ordinal)
                && n.IndexOf("Polymorph", StringComparison.Ordinal) < 0;
        }
    }
}
