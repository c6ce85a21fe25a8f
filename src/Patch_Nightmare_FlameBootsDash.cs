/*
 * Install attaches Prefix to Move.Run(Character), and a false return from Prefix makes Harmony
 * skip the original run. Each transform's verdict is stored by instance id in one of two sets.
 * When a set grows past its cap it is emptied completely, and transforms not yet re-seen are
 * examined again.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Characters;
using Characters.Operations.Movement;

namespace ZalmeZo
{
    /// <summary>梦魇火焰靴：屏蔽周期性自动突进。
    /// 祖先链（最多 8 层）上名字含 "FlameBoots_Impact" 的 Move.Run 直接跳过；判定结果按 Transform 实例缓存。
    /// </summary>
    internal static class Patch_Nightmare_FlameBootsDash
    {
        /// <summary>
        /// Depth 0 is the Move's own transform, so the walk covers it plus up to seven ancestors.
        /// </summary>
        private const int MaxDepth = 8;
        private static int _log;
        private static int _err;
        private static readonly HashSet<int> _blocked = new HashSet<int>();
        private static readonly HashSet<int> _allowed = new HashSet<int>();

        internal static void Install(Harmony h)
        {
            try
            {
                var tMove = typeof(Move);
                var mRun = AccessTools.Method(tMove, "Run", new[] { typeof(Character) });
                var mPre = AccessTools.Method(typeof(Patch_Nightmare_FlameBootsDash), nameof(Prefix), new[] { tMove });
                if (mRun == null || mPre == null)
                {
                    D.Err($"[NMARE] 缺件 —— 火焰靴周期突进未屏蔽（run={mRun != null}, pre={mPre != null}）");
                    return;
                }
                h.Patch(mRun, prefix: new HarmonyMethod(mPre));
                D.Line("[NMARE][PATCHED] Move::Run（梦魇火焰靴：屏蔽周期性自动突进）");
            }
            catch (Exception e) { D.Err("[NMARE] Install 异常: " + e); }
        }

        /// <summary>
        /// Returns true to let the move run and false to skip it; any exception also ends in true,
        /// so the move proceeds.
        /// </summary>
        private static bool Prefix(Move __instance)
        {
            try
            {
                if (__instance == null) return true;
                var tr = __instance.transform;
                if (tr == null) return true;
                int id = tr.GetInstanceID();
                if (_blocked.Contains(id)) return false;
                if (_allowed.Contains(id)) return true;

                var t = tr;
                for (int depth = 0; depth < MaxDepth && t != null; depth++, t = t.parent)
                {
                    string n = t.name;
                    if (!string.IsNullOrEmpty(n) && n.IndexOf("FlameBoots_Impact", StringComparison.Ordinal) >= 0)
                    {
                        // Cleared once it holds more than 256 ids, so it never exceeds 257
                        // entries.
                        if (_blocked.Count > 256) _blocked.Clear();
                        _blocked.Add(id);
                        if (_log < 6)
                        {
                            _log++;
                            D.Line("[NMARE] 火焰靴：跳过周期性自动突进（Move 于 " + n + "）");
                        }
                        return false;
                    }
                }
                // The same reset rule with a cap of 512, since unrelated moves are far more
                // numerous.
                if (_allowed.Count > 512) _allowed.Clear();
                _allowed.Add(id);
            }
            catch (Exception e)
            {
                if (_err++ < 3) D.Err("[NMARE] 判定异常: " + e.Message);
            }
            return true;
        }
    }
}
