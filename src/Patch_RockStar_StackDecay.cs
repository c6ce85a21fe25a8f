/*
 * Keeps the stack gauge of a RockStarPassive ability when the music stops, then drains it at 20
 * per second while nothing is playing. The StopMusic prefix stores the gauge value from before the
 * call in __state, and the postfix puts it back if the call lowered it. The UpdateTime postfix
 * subtracts 20 times deltaTime on each update while the instance is not playing. Both paths reach
 * the gauge through GaugeOf, which reads the private _gauge field on the owning ability, not on
 * the instance.
 */
using System;
using System.Reflection;
using Characters.Abilities.Weapons.RockStar;
using Characters.Gear.Weapons.Gauges;
using HarmonyLib;

namespace ZalmeZo
{
    // ==========================================================
    // 摇滚巨星：停奏后层数不再瞬清，改为每秒 -20
    // 1) RockStarPassive.Instance::StopMusic 前后缀：前缀记下停奏前的层数（_gauge），
    //    后缀把原版清零的层数放回去；
    // 2) RockStarPassive.Instance::UpdateTime 后缀：没在演奏时层数每秒 -20，减到 0 为止。
    // ==========================================================
    internal static class Patch_RockStar_StackDecay
    {
        internal const float DecayPerSec = 20f;

        private static FieldInfo _fGauge;
        private static int _log;

        internal static void Install(Harmony h)
        {
            try
            {
                Type cls = typeof(RockStarPassive.Instance);
                MethodInfo mStop = AccessTools.Method(cls, "StopMusic", Type.EmptyTypes);
                MethodInfo mUpdate = AccessTools.Method(cls, "UpdateTime", new Type[] { typeof(float) });
                _fGauge = AccessTools.Field(typeof(RockStarPassive), "_gauge");
                if (mStop == null || mUpdate == null || _fGauge == null)
                {
                    D.Err("[ROCK-DECAY] 缺件 —— 停奏层数衰减未装（stop=" + (mStop != null) + ", update=" + (mUpdate != null) + ", gauge=" + (_fGauge != null) + "）");
                    return;
                }
                h.Patch(mStop, new HarmonyMethod(AccessTools.Method(typeof(Patch_RockStar_StackDecay), nameof(StopPrefix))),
                    new HarmonyMethod(AccessTools.Method(typeof(Patch_RockStar_StackDecay), nameof(StopPostfix))));
                h.Patch(mUpdate, postfix: new HarmonyMethod(AccessTools.Method(typeof(Patch_RockStar_StackDecay), nameof(UpdatePostfix))));
                D.Line("[ROCK-DECAY][PATCHED] RockStarPassive.Instance::StopMusic / UpdateTime（停奏后层数不瞬清，改为每秒 -" + DecayPerSec + "）");
            }
            catch (Exception e) { D.Err("[ROCK-DECAY] Install 异常: " + e); }
        }

        private static ValueGauge GaugeOf(RockStarPassive.Instance ins)
        {
            // Returns null when the instance or its ability is missing, or when the field value is
            // missing or not a ValueGauge; every caller stops on null.
            return ins != null && ins.ability != null ? _fGauge.GetValue(ins.ability) as ValueGauge : null;
        }

        private static void StopPrefix(RockStarPassive.Instance __instance, ref float __state)
        {
            // Zero by default, so a failed read means the postfix restores nothing.
            __state = 0f;
            try { ValueGauge g = GaugeOf(__instance); if (g != null) __state = g.currentValue; }
            catch (Exception e) { if (D.Once("rock_decay_pre")) D.Warn("[ROCK-DECAY] StopPrefix 异常: " + e.Message); }
        }

        private static void StopPostfix(RockStarPassive.Instance __instance, float __state)
        {
            try
            {
                ValueGauge g = GaugeOf(__instance);
                // Restores only when the stop actually lowered the value; a value that stayed the
                // same or rose is kept.
                if (g == null || __state <= 0f || g.currentValue >= __state) return;
                g.Set(__state);
                if (_log < 5) { _log++; D.Line("[ROCK-DECAY] 停奏：层数 " + __state.ToString("0") + " 保留，每秒 -" + DecayPerSec); }
            }
            catch (Exception e) { if (D.Once("rock_decay_stop")) D.Err("[ROCK-DECAY] StopPostfix 异常: " + e); }
        }

        private static void UpdatePostfix(RockStarPassive.Instance __instance, float deltaTime)
        {
            try
            {
                // While the music is playing, the gauge is left to the original code.
                if (__instance == null || __instance.playing) return;
                ValueGauge g = GaugeOf(__instance);
                if (g == null || g.currentValue <= 0f) return;
                // Example: 100 stacks at deltaTime 0.02 lose 0.4 per update and reach 0 after 5 s;
                // the result is clamped at 0.
                g.Set(Math.Max(0f, g.currentValue - DecayPerSec * deltaTime));
            }
            catch (Exception e) { if (D.Once("rock_decay_upd")) D.Err("[ROCK-DECAY] UpdatePostfix 异常: " + e); }
        }
    }
}
