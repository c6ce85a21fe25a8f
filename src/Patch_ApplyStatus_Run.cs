/*
 * Raises the chance on status-applying operations that sit under an object whose name contains
 * HorribleBladeShards_2, changing a stored chance of exactly 10 to 20. Install attaches one prefix
 * to both Run overloads by hand. The prefix checks the Armed flag and the gear setting, classifies
 * each operation once by instance ID, caches the result in two bounded sets, and rewrites the
 * private _chance field through reflection.
 */
using System;
using System.Collections.Generic;
using Characters.Abilities;
using Characters.Gear.Quintessences;
using Characters.Gear.Weapons;
using Characters.Operations;
using Characters.Operations.Attack;
using HarmonyLib;
using UnityEngine;

namespace ZalmeZo
{
    internal static class Patch_ApplyStatus_Run
    {
        /// <summary>
        /// Cached handle to the private chance field, looked up on first use.
        /// </summary>
        private static System.Reflection.FieldInfo _chanceField;
        /// <summary>
        /// Instance IDs already classified; each set stops growing at MemoCap, after which new
        /// operations are checked again on every run.
        /// </summary>
        private static readonly HashSet<int> _ours = new HashSet<int>();
        private static readonly HashSet<int> _notOurs = new HashSet<int>();
        private static int _hits;
        private static bool _noFieldWarned;
        private const int MemoCap = 4096;
        internal static bool Armed;

        /// <summary>
        /// Patches whichever of the one- and two-character Run overloads exist and logs how many of
        /// the two were found.
        /// </summary>
        internal static void Install(Harmony h)
        {
            var t = typeof(Characters.Operations.ApplyStatus);
            var m2 = AccessTools.Method(t, "Run", new Type[] { typeof(Characters.Character), typeof(Characters.Character) });
            var m1 = AccessTools.Method(t, "Run", new Type[] { typeof(Characters.Character) });
            var pre = AccessTools.Method(typeof(Patch_ApplyStatus_Run), "Prefix", new Type[] { typeof(Characters.Operations.ApplyStatus) });
            int patched = 0;
            if (pre != null)
            {
                if (m2 != null) { h.Patch(m2, new HarmonyMethod(pre), null, null, null, null); patched++; }
                if (m1 != null) { h.Patch(m1, new HarmonyMethod(pre), null, null, null, null); patched++; }
            }
            if (patched > 0)
                D.Line("[SHARD][PATCHED] ApplyStatus::Run 重载 " + patched + "/2（盛开的刀刃碎片 创伤概率 10 -> 20）");
            else
                D.Err("[SHARD] ApplyStatus::Run 重载全部未找到 —— 补丁未安装");
        }

        private static void Prefix(Characters.Operations.ApplyStatus __instance)
        {
            Perf.Inc(7);
            FixChance(__instance);
        }

        private static void FixChance(Characters.Operations.ApplyStatus operation)
        {
            try
            {
                if (operation == null) return;
                if (!Armed) return;
                if (GearMod.Enabled == null || !GearMod.Enabled.Value) return;

                var inst = operation.GetInstanceID();
                if (_notOurs.Contains(inst)) return;

                if (!_ours.Contains(inst))
                {
                    Transform tr;
                    try { tr = operation.transform; }
                    catch { return; }
                    bool ours = false;
                    // Checks the operation's own transform and up to nine ancestors, ten names in
                    // all.
                    for (int i = 0; tr != null && i < 10; i++, tr = tr.parent)
                    {
                        var nm = tr.name;
                        if (!string.IsNullOrEmpty(nm) && nm.IndexOf("HorribleBladeShards_2", StringComparison.Ordinal) >= 0) { ours = true; break; }
                    }
                    if (!ours)
                    {
                        if (_notOurs.Count < MemoCap) _notOurs.Add(inst);
                        return;
                    }
                    if (_ours.Count < MemoCap) _ours.Add(inst);
                }

                if (_chanceField == null) _chanceField = AccessTools.Field(typeof(Characters.Operations.ApplyStatus), "_chance");
                if (_chanceField == null)
                {
                    if (!_noFieldWarned) { _noFieldWarned = true; D.Warn("[SHARD] 找不到 ApplyStatus._chance 字段"); }
                    return;
                }

                object raw = _chanceField.GetValue(operation);
                if (!(raw is int)) return;
                int ch = (int)raw;
                // Only the exact value 10 is changed, so an operation already at 20 is left alone
                // on later runs and never raised twice.
                if (ch != 10) return;

                _chanceField.SetValue(operation, 20);
                _hits++;
                if (_hits <= 10 || _hits % 100 == 0)
                    D.Line("[SHARD] 创伤概率 10 -> 20 on " + operation.gameObject.name + "（累计 " + _hits + " 次）");
            }
            catch (Exception e) { D.Warn("[SHARD] FixChance 异常: " + e.Message); }
        }
    }
}
