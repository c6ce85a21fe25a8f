/*
 * Sets the band call cooldown of a RockStarPassive instance to 40 s after every successful
 * CallBand and makes it count down at real time only. The UpdateTime prefix stores the remaining
 * time read through bandRemainTime in Harmony's __state. The postfix then writes the private
 * _bandRemainTime field from that stored value instead of keeping what the original computed.
 * Install needs CallBand, UpdateTime(float) and the field before it patches anything.
 */
using System;
using System.Reflection;
using Characters.Abilities.Weapons.RockStar;
using HarmonyLib;

namespace ZalmeZo
{
    // ==========================================================
    // 摇滚巨星：乐队登场冷却 80 秒 → 固定 40 秒（不吃冷却加速）
    // 1) RockStarPassive.Instance::CallBand 后缀：乐队登场成功后冷却直接设为 40 秒；
    // 2) RockStarPassive.Instance::UpdateTime 前后缀：前缀记下本帧前的剩余冷却，
    //    后缀改写成「前值 - deltaTime」，冷却加速不再让乐队冷却走得更快。
    // ==========================================================
    internal static class Patch_RockStar_BandCooldown
    {
        internal const float CooldownSec = 40f;

        private static FieldInfo _fRemain;
        private static int _log;

        internal static void Install(Harmony h)
        {
            try
            {
                Type cls = typeof(RockStarPassive.Instance);
                MethodInfo mCall = AccessTools.Method(cls, "CallBand", Type.EmptyTypes);
                MethodInfo mUpdate = AccessTools.Method(cls, "UpdateTime", new Type[] { typeof(float) });
                _fRemain = AccessTools.Field(cls, "_bandRemainTime");
                if (mCall == null || mUpdate == null || _fRemain == null)
                {
                    D.Err("[ROCK-BAND] 缺件 —— 乐队冷却未改（call=" + (mCall != null) + ", update=" + (mUpdate != null) + ", remain=" + (_fRemain != null) + "）");
                    return;
                }
                h.Patch(mCall, postfix: new HarmonyMethod(AccessTools.Method(typeof(Patch_RockStar_BandCooldown), nameof(CallPostfix))));
                h.Patch(mUpdate, new HarmonyMethod(AccessTools.Method(typeof(Patch_RockStar_BandCooldown), nameof(UpdatePrefix))),
                    new HarmonyMethod(AccessTools.Method(typeof(Patch_RockStar_BandCooldown), nameof(UpdatePostfix))));
                D.Line("[ROCK-BAND][PATCHED] RockStarPassive.Instance::CallBand / UpdateTime（乐队登场冷却 80 → 固定 " + CooldownSec + " 秒，不吃冷却加速）");
            }
            catch (Exception e) { D.Err("[ROCK-BAND] Install 异常: " + e); }
        }

        private static void CallPostfix(RockStarPassive.Instance __instance, bool __result)
        {
            try
            {
                // A failed call leaves the cooldown untouched.
                if (!__result || __instance == null) return;
                // Overwrites whatever the original call set.
                _fRemain.SetValue(__instance, CooldownSec);
                if (_log < 5) { _log++; D.Line("[ROCK-BAND] 乐队登场 → 冷却 " + CooldownSec + " 秒"); }
            }
            catch (Exception e) { if (D.Once("rock_band_call")) D.Err("[ROCK-BAND] CallPostfix 异常: " + e); }
        }

        private static void UpdatePrefix(RockStarPassive.Instance __instance, ref float __state)
        {
            // Zero by default, so a missing instance or a failed read makes the postfix skip its
            // rewrite.
            __state = 0f;
            try { if (__instance != null) __state = __instance.bandRemainTime; }
            catch (Exception e) { if (D.Once("rock_band_pre")) D.Warn("[ROCK-BAND] UpdatePrefix 异常: " + e.Message); }
        }

        // 冷却只按真实流逝的 deltaTime 走：例如剩 10 秒、加速 +100% 时，原版一帧扣 2×dt，这里改回扣 dt。
        private static void UpdatePostfix(RockStarPassive.Instance __instance, float deltaTime, float __state)
        {
            try
            {
                // A stored value of 0 or less means no cooldown was running before this frame, and
                // the original's result is left as is.
                if (__instance == null || __state <= 0f) return;
                // Example: 10 s stored with deltaTime 0.02 gives 9.98, whatever the original
                // subtracted; the value never goes below 0.
                _fRemain.SetValue(__instance, Math.Max(0f, __state - deltaTime));
            }
            catch (Exception e) { if (D.Once("rock_band_post")) D.Err("[ROCK-BAND] UpdatePostfix 异常: " + e); }
        }
    }
}
