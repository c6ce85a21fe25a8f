/*
 * Logs a capped trace of the BrutalBlow kill check while the game runs, using three Harmony
 * prefixes. HealthFilter instances whose threshold was rewritten are registered through Track.
 * FilterPrefix reports only those filters: it reads their threshold, value type and compare mode
 * by reflection and recomputes pass or fail from the target's health. A pass opens a half-second
 * window in which KillPrefix reports TryKill.Run calls. MotionPrefix reports motion starts whose
 * action node name contains BrutalBlow. All three share one counter, so together they write at
 * most 80 lines.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Characters;
using Characters.Operations.Decorator;
using Characters.Operations.Health;
using HarmonyLib;
using UnityEngine;

namespace ZalmeZo
{
    internal static class Patch_Spartan_BrutalBlowDiag
    {
        // 残酷强击诊断：Harmony 前缀 + GetInstanceID 集 + 反射读字段，
        // 日志里记录 "判定 … → 通过/未通过" 与随后的 TryKill 执行。
        private const bool Diag = true;
        /// <summary>
        /// Shared by all three prefixes through _log; once _log reaches this value, every prefix
        /// returns before logging anything.
        /// </summary>
        private const int MaxLog = 80;
        private static int _log;
        /// <summary>
        /// Compared against Time.time, so the window follows scaled game time.
        /// </summary>
        private static float _armUntil; // 判定通过后一小段时间内的下一个 TryKill = 本次斩杀
        private static readonly HashSet<int> _filters = new HashSet<int>(); // 已改值的 HealthFilter 实例
        private static FieldInfo _fValue, _fValueType, _fCompare;

        // 由 Patch_Spartan_SkillVariantFixes 改值时打标
        internal static void Track(HealthFilter f)
        {
            if (f == null) return;
            // When the set holds more than 64 IDs it is emptied before the add, so it never
            // exceeds 65 entries. Filters tracked before the reset stop being logged.
            if (_filters.Count > 64) _filters.Clear();
            _filters.Add(f.GetInstanceID());
        }

        internal static void Install(Harmony h)
        {
            try
            {
                var tFilter = typeof(HealthFilter);
                var tKill = typeof(TryKill);
                var tMotion = typeof(Characters.Actions.Motion);
                var filterRun = AccessTools.Method(tFilter, "Run", new[] { typeof(Characters.Character), typeof(Characters.Character) });
                var killRun = AccessTools.Method(tKill, "Run", new[] { typeof(Characters.Character), typeof(Characters.Character) });
                var startBeh = AccessTools.Method(tMotion, "StartBehaviour", new[] { typeof(float) });
                var filterPre = AccessTools.Method(typeof(Patch_Spartan_BrutalBlowDiag), "FilterPrefix", new[] { tFilter, typeof(Characters.Character), typeof(Characters.Character) });
                var killPre = AccessTools.Method(typeof(Patch_Spartan_BrutalBlowDiag), "KillPrefix", new[] { tKill, typeof(Characters.Character), typeof(Characters.Character) });
                var motionPre = AccessTools.Method(typeof(Patch_Spartan_BrutalBlowDiag), "MotionPrefix", new[] { tMotion });
                // All six methods are resolved before anything is patched, so if any one is
                // missing, no patch is applied at all.
                if (filterRun == null || killRun == null || startBeh == null || filterPre == null || killPre == null || motionPre == null)
                {
                    D.Err($"[SPTN-BBJG-T] 缺件 —— 诊断未装（filterRun={filterRun != null}, killRun={killRun != null}, start={startBeh != null}, filterPre={filterPre != null}, killPre={killPre != null}, motionPre={motionPre != null}）");
                    return;
                }
                _fValue = AccessTools.Field(tFilter, "_value");
                _fValueType = AccessTools.Field(tFilter, "_valueType");
                _fCompare = AccessTools.Field(tFilter, "_compare");
                // Missing fields only produce an error line; patching still goes ahead, and
                // FilterPrefix keeps -1 for each value it cannot read.
                if (_fValue == null || _fValueType == null || _fCompare == null)
                {
                    D.Err($"[SPTN-BBJG-T] 反射缺件（_value={_fValue != null}, _valueType={_fValueType != null}, _compare={_fCompare != null}）→ 日志里阈值一栏会是 -1");
                }
                h.Patch(filterRun, prefix: new HarmonyMethod(filterPre));
                h.Patch(killRun, prefix: new HarmonyMethod(killPre));
                h.Patch(startBeh, prefix: new HarmonyMethod(motionPre));
                D.Line("[SPTN-BBJG-T][PATCHED] HealthFilter::Run + TryKill::Run + Motion::StartBehaviour（残酷强击 20% 斩杀诊断：开）");
                return;
            }
            catch (Exception e) { D.Err("[SPTN-BBJG-T] Install 异常: " + e); }
        }

        private static void FilterPrefix(HealthFilter __instance, Characters.Character owner, Characters.Character target)
        {
            try
            {
                if (__instance == null) return;
                if (!_filters.Contains(__instance.GetInstanceID())) return; // 非已打标的过滤器 → 跳过
                if (_log >= MaxLog) return;
                var hp = -1f;
                // health.percent is scaled by 100 to match the percent scale of the threshold;
                // with no target or no health it stays -1.
                if (target != null && target.health != null) hp = (float)(target.health.percent * 100);
                var thr = -1f; int vt = -1, cm = -1;
                // A read failure, such as the float cast of a _value that is not a float, is
                // swallowed so the log line is still written with -1 placeholders.
                try
                {
                    if (_fValue != null) thr = (float)_fValue.GetValue(__instance);
                    if (_fValueType != null) vt = Convert.ToInt32(_fValueType.GetValue(__instance));
                    if (_fCompare != null) cm = Convert.ToInt32(_fCompare.GetValue(__instance));
                }
                catch { }
                // Compare mode 1 passes when health is at or below the threshold; any other mode,
                // including -1 from a failed read, passes at or above it. For example, hp 15.0
                // with thr 20.0 passes when cm is 1 and fails when cm is 0.
                var pass = cm == 1 ? hp <= thr : hp >= thr;
                _log++;
                D.Line("[SPTN-BBJG-T] 判定 目标=" + (target != null ? target.name : "null") + " 血量=" + hp.ToString("0.0") + "% 阈值=" + thr.ToString("0.0") + "%（type=" + vt.ToString() + " compare=" + cm.ToString() + "）→ " + (pass ? "通过" : "未通过"));
                // _log was already incremented above, so this second line is written only while
                // another slot remains; the arm time is set even when that line is dropped.
                if (pass) { _armUntil = Time.time + 0.5f; if (_log < MaxLog) { _log++; D.Line("[SPTN-BBJG-T] 判定通过 → 等 TryKill（目标=" + (target != null ? target.name : "?") + " 血量=" + hp.ToString("0.0") + "%）"); } }
            }
            catch (Exception e) { if (D.Once("sptn_bbdiag_f")) D.Err("[SPTN-BBJG-T] FilterPrefix 异常: " + e); }
        }

        private static void KillPrefix(TryKill __instance, Characters.Character owner, Characters.Character target)
        {
            try
            {
                if (_log >= MaxLog) return;
                // The window is not cleared here, so every TryKill call within the same half
                // second is reported.
                if (Time.time > _armUntil) return;
                var hp = -1f;
                if (target != null && target.health != null) hp = (float)(target.health.percent * 100);
                _log++;
                D.Line("[SPTN-BBJG-T] 斩杀执行 TryKill 目标=" + (target != null ? target.name : "null") + " 血量=" + hp.ToString("0.0") + "%");
            }
            catch (Exception e) { if (D.Once("sptn_bbdiag_k")) D.Err("[SPTN-BBJG-T] KillPrefix 异常: " + e); }
        }

        private static void MotionPrefix(Characters.Actions.Motion __instance)
        {
            try
            {
                if (__instance == null || _log >= MaxLog) return;
                // 取到含 BrutalBlow 的变体名才计数
                Characters.Actions.Action a = null;
                // The action read is wrapped separately, so a throwing getter just skips this
                // motion instead of reaching the once-only error log.
                try { a = __instance.action; } catch { }
                if (a == null) return;
                var t = a.transform;
                if (t == null) return;
                var nm = t.name;
                // The match is ordinal and case-sensitive.
                if (nm.Length == 0 || nm.IndexOf("BrutalBlow", StringComparison.Ordinal) < 0) return;
                _log++;
                D.Line("[SPTN-BBJG-T] 变体启动：" + nm);
            }
            catch (Exception e)
            {
                if (D.Once("sptn_bbdiag_m")) D.Err("[SPTN-BBJG-T] MotionPrefix 异常: " + e);
            }
        }
    }
}
