/*
 * While Patch_Gambler_EnergyBar reports its buff active, replaces the random pick in
 * OperationWithWeight.Subcomponents.RunWeightedRandom with a fixed choice. Install caches the
 * private _weight and _operation fields and patches only when both exist, so the prefix can use
 * them freely. The prefix classifies the three components by weight through KindOf, which
 * remembers results by the first component's instance ID. For the two known weight sets it runs
 * one chosen slot, spends energy through OnBoostUsed and skips the original. In every other case,
 * including errors, it returns true so the original random pick runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Characters.Abilities.Weapons.Gambler;
using Characters.Operations.Decorator;

namespace ZalmeZo
{
    // ==================================================================
    // 能量 buff 生效时强制加权随机的结果
    //   对 OperationWithWeight.Subcomponents::RunWeightedRandom(Character) 做 prefix：
    //   三段组件权重为 2/7/1 时直接跑 [0] 段，为 5/6/1 时直接跑 [2] 段，
    //   随后消耗 1 格能量并拦截原版；其余情形放行原版。
    // ==================================================================
    internal static class Patch_Gambler_LuckBoost
    {
        /// <summary>
        /// This is read by WeightOf to classify a component set.
        /// </summary>
        private static FieldInfo _fWeight;
        /// <summary>
        /// This is read by RunSlot to get the operation to run for the forced slot.
        /// </summary>
        private static FieldInfo _fOperation;

        /// <summary>
        /// This caps the forced-result log lines at 12 through GamblerChips.Want.
        /// </summary>
        private static int _energyLog; // 强制结果的打印计数

        internal static void Install(Harmony h)
        {
            try
            {
                var tS = typeof(OperationWithWeight.Subcomponents);
                var tgt = AccessTools.Method(tS, "RunWeightedRandom", new Type[] { typeof(Characters.Character) });
                var mw = AccessTools.Method(typeof(Patch_Gambler_LuckBoost),
                                            nameof(Prefix), new Type[] { tS, typeof(Characters.Character) });
                if (tgt == null || mw == null)
                {
                    D.Err("[LUCK] 找不到 RunWeightedRandom(Character) —— 能量必中大成功未安装");
                    return;
                }

                var tO = typeof(OperationWithWeight);
                _fWeight = AccessTools.Field(tO, "_weight");
                _fOperation = AccessTools.Field(tO, "_operation");
                if (_fWeight == null || _fOperation == null)
                {
                    D.Err("[LUCK] _weight/_operation 字段缺失 —— 能量必中大成功未安装");
                    return;
                }

                h.Patch(tgt, prefix: new HarmonyMethod(mw));
                D.Line("[LUCK][PATCHED] RunWeightedRandom（仅能量满时强制大成功；权重回归原版 2/7/1 与 5/6/1）");
            }
            catch (Exception e) { D.Err("[LUCK] Install 异常: " + e); }
        }

        // ------------------------------------------------------------------
        // [前缀补丁] 能量 buff 生效时强制跑指定段并消耗 1 格能量，其余情形放行原版
        // ------------------------------------------------------------------
        private static bool Prefix(OperationWithWeight.Subcomponents __instance, Characters.Character owner)
        {
            try
            {
                // Returning true lets Harmony run the original method unchanged.
                if (owner == null || __instance == null) return true;
                if (!Patch_Gambler_EnergyBar.IsBuffActive(owner)) return true; // buff 中才强制
                var cs = __instance.components;
                // KindOf reads cs[0] through cs[2], so any other length goes straight to the
                // original.
                if (cs == null || cs.Length != 3) return true;
                int kind = KindOf(cs);
                if (kind == 2) return true; // 其他权重 => 原版，放行

                // kind 0（2/7/1）-> 跑 [0]；kind 1（5/6/1）-> 跑 [2]。
                int slot = (kind == 0) ? 0 : 2;
                bool ok = RunSlot(cs, slot, owner);
                // Energy is spent only after the slot actually ran. A null operation spends
                // nothing and falls back to the random pick.
                if (!ok) return true; // 跑不了时放行原版
                Patch_Gambler_EnergyBar.OnBoostUsed(owner); // 消耗 1 格能量
                if (GamblerChips.Want(ref _energyLog, 12))
                    D.Line("[ENERGY] 必定大成功 → 强制「" + (kind == 0 ? "技能大成功" : "替换三同") + "」，消耗 1 格充能");
                // Returning false skips the original, so only the forced slot runs this time.
                return false; // 拦截原版 RunWeightedRandom
            }
            catch (Exception e) { if (D.Once("luck_err")) D.Err("[LUCK] 前缀异常: " + e); return true; }
        }

        private static float WeightOf(OperationWithWeight c)
        {
            // An unreadable or missing weight counts as 0. That never matches either weight set,
            // so the set is classified as kind 2.
            try { return c == null ? 0f : (float)_fWeight.GetValue(c); } catch { return 0f; }
        }
        /// <summary>
        /// The tolerance is 0.01, so 2.005 counts as 2 and 2.02 does not.
        /// </summary>
        private static bool Near(float a, float b) { return Math.Abs(a - b) < 0.01f; }
        private static bool RunSlot(OperationWithWeight[] cs, int idx, Characters.Character owner)
        {
            if (cs == null || idx < 0 || idx >= cs.Length) return false;
            // The slot's _operation is cast to CharacterOperation; anything else is treated as
            // unrunnable.
            var op = _fOperation.GetValue(cs[idx]) as Characters.Operations.CharacterOperation;
            if (op == null) return false;
            op.Run(owner);
            return true;
        }

        // 按 cs[0] 的 instanceID 缓存判型结果
        private static readonly System.Collections.Generic.Dictionary<int, byte> _kind
            = new System.Collections.Generic.Dictionary<int, byte>(64);

        /// <summary>
        /// 按三段权重判型：2/7/1 => 0，5/6/1 => 1，其他 => 2。
        /// </summary>
        /// <param name="cs">三段加权组件</param>
        /// <returns>判型结果</returns>
        private static int KindOf(OperationWithWeight[] cs)
        {
            // A null first component has no instance ID to key on, so it is reported as unknown
            // and not cached.
            if (cs[0] == null) return 2;
            int id;
            try { id = cs[0].GetInstanceID(); } catch { return 2; }
            byte cached;
            // The cached kind applies to any array whose first element has this ID. Later weight
            // changes on the other components are not seen again.
            if (_kind.TryGetValue(id, out cached)) return cached;

            float w0 = WeightOf(cs[0]), w1 = WeightOf(cs[1]), w2 = WeightOf(cs[2]);
            // Weights 2/7/1 give 0, 5/6/1 give 1, and 2/7/1.5 give 2 because the last weight
            // misses by more than 0.01.
            byte k = (Near(w0, 2f) && Near(w1, 7f) && Near(w2, 1f)) ? (byte)0
                   : (Near(w0, 5f) && Near(w1, 6f) && Near(w2, 1f)) ? (byte)1
                   : (byte)2;
            // 缓存过大时整体清空
            if (_kind.Count > 512) _kind.Clear();
            // An entry is stored after the size check, so the dictionary holds at most 513 entries
            // before the next clear.
            _kind[id] = k;
            return k;
        }
    }
}
