/*
 * Replaces the weighted random pick of an OperationWithWeight group with an equal-chance pick when
 * the group sits under the owner's current weapon and that weapon's name starts with Mummy. The
 * prefix reads the private _weight and _operation fields of each entry, runs one chosen operation
 * itself and returns false so the original does not run. Any failed check, an empty candidate list
 * or an exception returns true and leaves the original weighted pick in place.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Characters;
using Characters.Gear.Weapons;
using Characters.Operations;
using Characters.Operations.Decorator;
using HarmonyLib;

namespace ZalmeZo
{
    // ==================================================================
    // 木乃伊：各枪掉率相同
    //   对 OperationWithWeight.Subcomponents::RunWeightedRandom(Character) 做 prefix：
    //   持木乃伊（名字以 "Mummy" 开头）且这组加权组件挂在该武器下时，
    //   在权重 > 0 的各段里等概率挑一段直接跑，并拦截原版；其余情形放行原版。
    // ==================================================================
    internal static class Patch_Mummy_UniformGunWeight
    {
        private static FieldInfo _fWeight;
        private static FieldInfo _fOperation;
        private static int _log;

        internal static void Install(Harmony h)
        {
            try
            {
                var tS = typeof(OperationWithWeight.Subcomponents);
                var tgt = AccessTools.Method(tS, "RunWeightedRandom", new Type[] { typeof(Character) });
                var mw = AccessTools.Method(typeof(Patch_Mummy_UniformGunWeight), nameof(Prefix), new Type[] { tS, typeof(Character) });
                _fWeight = AccessTools.Field(typeof(OperationWithWeight), "_weight");
                _fOperation = AccessTools.Field(typeof(OperationWithWeight), "_operation");
                if (tgt == null || mw == null || _fWeight == null || _fOperation == null)
                {
                    D.Err("[MUMMY-GUN] 找不到 RunWeightedRandom(Character) 或 _weight/_operation —— 各枪等概率未安装");
                    return;
                }
                h.Patch(tgt, prefix: new HarmonyMethod(mw));
                D.Line("[MUMMY-GUN][PATCHED] RunWeightedRandom（木乃伊：各枪掉率相同）");
            }
            catch (Exception e) { D.Err("[MUMMY-GUN] Install 异常: " + e); }
        }

        private static bool Prefix(OperationWithWeight.Subcomponents __instance, Character owner)
        {
            try
            {
                if (owner == null || __instance == null) return true;
                Weapon cw = Dominator.CurrentWeapon(owner);
                if (cw == null || !cw.name.StartsWith("Mummy", StringComparison.Ordinal)) return true;
                OperationWithWeight[] cs = __instance.components;
                // The first component stands for the whole group in the weapon check below.
                if (cs == null || cs.Length == 0 || cs[0] == null) return true;
                // 只管挂在当前木乃伊武器下的加权组（掉枪），别处的加权随机照旧。
                if (cs[0].GetComponentInParent<Weapon>() != cw) return true;
                var ops = new List<CharacterOperation>(cs.Length);
                for (int i = 0; i < cs.Length; i++)
                {
                    // Entries with a weight of 0 or less are never picked. Example: weights 5, 1
                    // and 0 give two candidates at 50% each instead of 5/6 and 1/6.
                    if (cs[i] == null || (float)_fWeight.GetValue(cs[i]) <= 0f) continue;
                    var op = _fOperation.GetValue(cs[i]) as CharacterOperation;
                    if (op != null) ops.Add(op);
                }
                if (ops.Count == 0) return true;
                // Unity's integer Range excludes the upper bound, so pick runs from 0 to Count -
                // 1.
                int pick = UnityEngine.Random.Range(0, ops.Count);
                ops[pick].Run(owner);
                if (_log < 5) { _log++; D.Line("[MUMMY-GUN] 等概率掉枪：第 " + (pick + 1) + "/" + ops.Count + " 把"); }
                return false; // 拦截原版加权随机
            }
            catch (Exception e) { if (D.Once("mummy_gun_err")) D.Err("[MUMMY-GUN] 前缀异常: " + e); return true; }
        }
    }
}
