/*
 * Finds the gambler's chip gauge for the other patches in two ways. The first reads the passive's
 * private _stackGauge field through a FieldInfo that Init looks up once. The second scans a
 * character's child ValueGauge components for one whose maxValue is 7 and remembers the last hit
 * per character. Count turns the scanned gauge into an integer and returns -1 when none is found.
 * Log and Want let callers print diagnostics only the first few times, using a counter the caller
 * owns and a limit.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Characters;
using Characters.Abilities.Weapons.Gambler;
using Characters.Gear.Weapons.Gauges;

namespace ZalmeZo
{
    /// <summary>
    /// 赌徒筹码状态读取：
    ///   - FromPassive：经 GamblerPassive（被动）的 _stackGauge 字段取筹码槽
    ///     （Init 时 AccessTools 反射取一次）；
    ///   - Of：在角色子对象中找 maxValue == 7 的 ValueGauge（按角色缓存）。
    /// </summary>
    internal static class GamblerChips
    {
        private static FieldInfo _fGauge;
        private static ValueGauge _cached;
        private static Character _cachedOwner;
        /// <summary>
        /// Set on the first Init attempt, so a failed lookup is tried and reported once rather than
        /// on every call.
        /// </summary>
        private static bool _initTried;

        internal static bool Init()
        {
            if (_fGauge != null) return true;
            // A lookup that has already failed returns false right away, without retrying the
            // reflection.
            if (_initTried) return false;
            _initTried = true;
            try
            {
                _fGauge = AccessTools.Field(typeof(GamblerPassive), "_stackGauge");
            }
            catch (Exception e)
            {
                D.Err("[CHIP] 反射 _stackGauge 异常: " + e);
            }
            if (_fGauge == null)
                D.Err("[CHIP] 找不到 GamblerPassive._stackGauge —— 筹码相关功能全部失效");
            return _fGauge != null;
        }

        // 直接由 patch 提供的被动对象取句柄
        internal static ValueGauge FromPassive(object ability)
        {
            var gp = ability as GamblerPassive;
            if (gp == null) return null;
            // Init must succeed before _fGauge can be used; otherwise there is no gauge to read.
            if (!Init()) return null;
            try
            {
                return _fGauge.GetValue(gp) as ValueGauge;
            }
            catch (Exception e)
            {
                if (D.Once("chip_fp")) D.Err("[CHIP] FromPassive 异常: " + e);
                return null;
            }
        }

        internal static ValueGauge Of(Character owner)
        {
            if (owner == null) return null;
            // The cache is reused only for the same character and only while the gauge's
            // GameObject is active in the hierarchy. An inactive or destroyed gauge forces a
            // rescan.
            if (_cached != null && _cachedOwner == owner && _cached.gameObject.activeInHierarchy) return _cached;
            try
            {
                // Passing true includes inactive children, so a gauge under a disabled object can
                // still be found.
                var arr = owner.GetComponentsInChildren<ValueGauge>(true);
                for (int i = 0; i < arr.Length; i++)
                {
                    var g = arr[i];
                    if (g == null) continue;
                    // The match uses a 0.01 tolerance, so a maxValue of 7.005 matches and 6.9 does
                    // not. The first matching component in hierarchy order wins.
                    if (Math.Abs(g.maxValue - 7f) < 0.01f)
                    {
                        _cached = g;
                        _cachedOwner = owner;
                        return g;
                    }
                }
            }
            catch (Exception e) { if (D.Once("chip_of")) D.Err("[CHIP] Of 异常: " + e); }
            return null;
        }

        // 当前筹码数量（找不到返回 -1）
        internal static int Count(Character owner)
        {
            var g = Of(owner);
            // The cast truncates, so a currentValue of 3.9 reports 3.
            return g == null ? -1 : (int)g.currentValue;
        }

        // 诊断打印计数封装：limit 之内打印 msg 并 ++counter
        internal static void Log(ref int counter, int limit, string msg)
        {
            // With limit 12, the first 12 calls print and every later call returns without
            // touching the counter.
            if (counter >= limit) return;
            counter++;
            D.Line(msg);
        }

        // 诊断打印计数封装：返回这一次还要不要打（要打时 ++counter）
        internal static bool Want(ref int counter, int limit)
        {
            // This is the same rule as Log, but the caller builds and prints its own message only
            // when this returns true.
            if (counter >= limit) return false;
            counter++;
            return true;
        }
    }
}
