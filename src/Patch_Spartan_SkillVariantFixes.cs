/*
 * Rewrites values on the JustGuard versions of the BrutalBlow and Cleave skill nodes.
 * ApplyFromCharacter scans a character's whole hierarchy once per root. The Motion.StartBehaviour
 * prefix feeds each starting action into EnsureApplied, which catches nodes created later. Both
 * paths use cached reflected fields and share two fixers: FixBrutalBlow raises a HealthFilter
 * threshold from 10 to KillPercent, zeroes ReduceCooldownTime amounts and registers changed
 * filters with the diagnostic; FixCleave changes nothing while its two constants are equal.
 * Instance-ID sets stop a root or action from being processed twice, and each set is emptied once
 * it passes its size limit.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Characters;
using Characters.Operations;
using Characters.Operations.Decorator;
using Characters.Operations.Health;
using HarmonyLib;
using UnityEngine;

namespace ZalmeZo
{
    internal static class Patch_Spartan_SkillVariantFixes
    {
        // 完美格挡版变体改值：残酷强击（HealthFilter 阈值 10%→20%，移除 ReduceCooldownTime）；
        // 切割成片（冷却削减与原版相同时不改动）
        private const float KillPercent = 20f;
        /// <summary>
        /// FixCleave changes values only when these two differ; since both are 0.3, it returns
        /// before touching any component.
        /// </summary>
        private const float CleaveCdPercent = 0.3f;
        private const float CleaveCdOrigin = 0.3f;
        private const bool Verbose = false;

        /// <summary>
        /// _applied holds actions already fixed, _skip holds actions whose names match neither
        /// skill, and _roots holds character roots already scanned.
        /// </summary>
        private static readonly HashSet<int> _applied = new HashSet<int>();
        private static readonly HashSet<int> _skip = new HashSet<int>();
        private static readonly HashSet<int> _roots = new HashSet<int>();
        private static FieldInfo _fHealthValue;
        private static FieldInfo _fCdAmount;
        private static int _log, _logCleave;

        // 角色装配时立即给该角色变体节点改值；只处理含 Spartan 的角色。
        internal static void ApplyFromCharacter(Transform any)
        {
            try
            {
                if (any == null) return;
                Transform root = null;
                // The nearest Character ancestor, or any itself, is used; the name search below
                // runs only when there is none.
                var ch = any.GetComponentInParent<Character>();
                if (ch != null) root = ch.transform;
                if (root == null)
                {
                    var t = any;
                    // The fallback checks any and up to 11 ancestors, 12 nodes in all, for a
                    // case-sensitive Spartan in the name.
                    for (var i = 0; i < 12 && t != null; i++, t = t.parent)
                    {
                        if (t.name.IndexOf("Spartan", StringComparison.Ordinal) >= 0) { root = t; break; }
                    }
                }
                if (root == null) return;

                // 取最近带 Character 组件的祖先作为容器，每个容器只扫描一次
                var rid = root.GetInstanceID();
                if (_roots.Contains(rid)) return;
                // Once more than 32 roots are remembered the set is emptied, so an old root can be
                // scanned again. The value checks in the fix methods stop a rescan from changing
                // values that were already fixed.
                if (_roots.Count > 32) _roots.Clear();
                _roots.Add(rid);

                // Fields are looked up lazily and cached; because the null check runs on every
                // call, a failed lookup is tried again next time.
                if (_fHealthValue == null) _fHealthValue = AccessTools.Field(typeof(HealthFilter), "_value");
                if (_fCdAmount == null) _fCdAmount = AccessTools.Field(typeof(ReduceCooldownTime), "_amount");
                if (_fHealthValue == null || _fCdAmount == null)
                {
                    D.Err($"[SPTN-VAR] 反射缺件（HealthFilter._value={_fHealthValue != null}, ReduceCooldownTime._amount={_fCdAmount != null}）");
                    return;
                }

                // Includes the root itself and inactive descendants.
                var comps = root.GetComponentsInChildren<Transform>(true);
                int kill = 0, cd = 0;
                int cc = 0;
                for (var i = 0; i < comps.Length; i++)
                {
                    var t = comps[i];
                    if (t == null) continue;
                    var nm = t.name;
                    if (nm.IndexOf("JustGuard", StringComparison.Ordinal) < 0) continue;
                    // BrutalBlow is tested first, so a name that also contains Cleave only gets
                    // the BrutalBlow fix here.
                    if (nm.IndexOf("BrutalBlow", StringComparison.Ordinal) >= 0) { FixBrutalBlow(t, out var k, out var c); kill += k; cd += c; }
                    else if (nm.IndexOf("Cleave", StringComparison.Ordinal) >= 0) { FixCleave(t, out var c); cc += c; }
                }
                if (kill > 0 || cd > 0) LogBrutalBlow(kill, cd);
                if (cc > 0) LogCleave(cc);
            }
            catch (Exception e)
            {
                if (D.Once("sptn_var_root")) D.Err("[SPTN-VAR] 角色扫描异常: " + e);
            }
        }

        // 按到达的动作节点补扫：若变体节点在装配之后才被实例化，
        // 这里仍能兜底（只补改含残酷强击/切割成片、且未改过的节点）
        internal static void EnsureApplied(Characters.Actions.Action act)
        {
            try
            {
                if (act == null) return;
                // Decided once per action instance: matches go into _applied, everything else into
                // _skip, and either set ends later calls early.
                var id = act.GetInstanceID();
                if (_applied.Contains(id) || _skip.Contains(id)) return;
                var t = act.transform;
                if (t == null) return;
                var nm = t.name;
                var isJg = nm.IndexOf("JustGuard", StringComparison.Ordinal) >= 0;
                var isBb = isJg && nm.IndexOf("BrutalBlow", StringComparison.Ordinal) >= 0;
                var isCleave = isJg && nm.IndexOf("Cleave", StringComparison.Ordinal) >= 0;
                // _skip is emptied only after it passes 4096 entries and _applied after 64; once
                // emptied, an action is evaluated again.
                if (!isBb && !isCleave) { if (_skip.Count > 4096) _skip.Clear(); _skip.Add(id); return; }
                if (_applied.Count > 64) _applied.Clear();
                _applied.Add(id);

                if (_fHealthValue == null) _fHealthValue = AccessTools.Field(typeof(HealthFilter), "_value");
                if (_fCdAmount == null) _fCdAmount = AccessTools.Field(typeof(ReduceCooldownTime), "_amount");
                if (_fHealthValue == null || _fCdAmount == null) return;

                // Unlike the root scan, a name containing both BrutalBlow and Cleave runs both
                // fixes here.
                if (isBb)
                {
                    FixBrutalBlow(t, out var kill, out var cd);
                    if (kill > 0 || cd > 0) LogBrutalBlow(kill, cd);
                }
                if (isCleave)
                {
                    FixCleave(t, out var cc);
                    if (cc > 0) LogCleave(cc);
                }
            }
            catch (Exception e)
            {
                if (D.Once("sptn_var")) D.Err("[SPTN-VAR] 应用异常: " + e);
            }
        }

        internal static void Install(Harmony h)
        {
            try
            {
                var tMotion = typeof(Characters.Actions.Motion);
                var targetMethod = AccessTools.Method(tMotion, "StartBehaviour", new[] { typeof(float) });
                var preMethod = AccessTools.Method(typeof(Patch_Spartan_SkillVariantFixes), "MotionPrefix", new[] { tMotion });
                if (targetMethod == null || preMethod == null)
                {
                    D.Err($"[SPTN-VAR] 缺件 —— 变体兜底未装（start={targetMethod != null}, pre={preMethod != null}）");
                    return;
                }
                h.Patch(targetMethod, prefix: new HarmonyMethod(preMethod));
                D.Line("[SPTN-VAR][PATCHED] Motion::StartBehaviour（完美格挡变体兜底应用）");
                return;
            }
            catch (Exception e) { D.Err("[SPTN-VAR] Install 异常: " + e); }
        }

        private static void MotionPrefix(Characters.Actions.Motion __instance)
        {
            // EnsureApplied 内部过滤无关/已应用动作
            try
            {
                if (__instance == null) return;
                Characters.Actions.Action act = null;
                try { act = __instance.action; } catch { }
                EnsureApplied(act);
            }
            catch (Exception e)
            {
                if (D.Once("sptn_var_motion")) D.Err("[SPTN-VAR] Motion 前缀异常: " + e);
            }
        }

        private static void FixBrutalBlow(Transform t, out int kill, out int cd)
        {
            kill = 0; cd = 0;
            // Includes t's own components and those on inactive children.
            var ops = t.GetComponentsInChildren<CharacterOperation>(true);
            for (var i = 0; i < ops.Length; i++)
            {
                var op = ops[i];
                if (op == null) continue;
                if (op is HealthFilter hf)
                {
                    var v = _fHealthValue.GetValue(hf);
                    // Only a value within 0.01 of 10 is replaced, so a filter already at 20 is
                    // left alone and is not tracked again.
                    if (v is float f && Mathf.Abs(f - 10f) < 0.01f)
                    {
                        // Written as a boxed float to match the field; from now on the diagnostic
                        // FilterPrefix logs this filter.
                        _fHealthValue.SetValue(hf, KillPercent);
                        // 为诊断打标签
                        Patch_Spartan_BrutalBlowDiag.Track(hf); kill++;
                    }
                }
                else if (op is ReduceCooldownTime rcd)
                {
                    var v = _fCdAmount.GetValue(rcd);
                    // Any positive amount becomes 0; amounts that are already zero are not
                    // counted.
                    if (v is float f && f > 0f) { _fCdAmount.SetValue(rcd, 0f); cd++; }
                }
            }
        }

        private static void FixCleave(Transform t, out int cd)
        {
            cd = 0;
            if (Mathf.Abs(CleaveCdPercent - CleaveCdOrigin) < 0.001f) return; // 与原版相同时不改动
            var ops = t.GetComponentsInChildren<CharacterOperation>(true);
            for (var i = 0; i < ops.Length; i++)
            {
                var op = ops[i];
                if (!(op is ReduceCooldownTime rcd)) continue;
                var v = _fCdAmount.GetValue(rcd);
                // Only amounts within 0.01 of the original 0.3 would be rewritten.
                if (v is float f && Mathf.Abs(f - CleaveCdOrigin) < 0.01f) { _fCdAmount.SetValue(rcd, CleaveCdPercent); cd++; }
            }
        }

        private static void LogBrutalBlow(int kill, int cd)
        {
            // At most 8 summary lines per skill, since _log and _logCleave count separately.
            if (_log >= 8) return;
            _log++;
            D.Line("[SPTN-BBJG] 残酷强击·完美格挡版：即死 10% → " + KillPercent.ToString("0") + "%（" + kill + " 处），冷却刷新已移除（" + cd + " 处）");
        }

        private static void LogCleave(int cd)
        {
            if (_logCleave >= 8) return;
            _logCleave++;
            D.Line("[SPTN-CLEAVE] 切割成片·完美格挡版：冷却削减维持原版 30%（v1.9.621 取消立即刷新；" + cd + " 处未改动）");
        }
    }
}
