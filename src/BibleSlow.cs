/*
 * Remembers which AttachAbility components sit under given root objects, and slows a hit
 * character's animation clock using the configured multiplier and duration. MarkOpsFor fills the
 * shared id set that IsOpMarked reads, while Apply works only on its target.
 */
using System;
using System.Collections.Generic;
using Characters;
using Characters.Operations;
using Characters.Operations.Attack;
using Services;
using UnityEngine;
namespace ZalmeZo
{
    internal static class BibleSlow
    {
        /// <summary>已扫描过的根对象（按 InstanceID 记忆，最多记 ScanMemoCap 个）。</summary>
        private static readonly HashSet<int> _scannedRoots = new HashSet<int>();
        private const int ScanMemoCap = 512;

        internal static void MarkOpsFor(GameObject root)
        {
            if (root == null) return;
            try
            {
                int rid = root.GetInstanceID();
                if (_scannedRoots.Contains(rid)) return;
                // Once ScanMemoCap roots are remembered, new roots are no longer added, so they
                // are rescanned on every call; their ids still land in _markedOps, which ignores
                // duplicates.
                if (_scannedRoots.Count < ScanMemoCap) _scannedRoots.Add(rid);
                AttachAbility[] attaches = root.GetComponentsInChildren<AttachAbility>(true);
                for (int i = 0; i < attaches.Length; i++)
                    if (attaches[i] != null) _markedOps.Add(attaches[i].GetInstanceID());
            }
            catch { }
        }

        internal static bool IsOpMarked(Component op) => op != null && _markedOps.Contains(op.GetInstanceID());

        internal static void Apply(Character target)
        {
            try
            {
                if (target == null) return;
                if (BibleMod.SlowMult == null || BibleMod.SlowSeconds == null) return;
                float mult = BibleMod.SlowMult.Value;
                float dur = BibleMod.SlowSeconds.Value;
                // A multiplier of 1 or more would not slow anything. With 0.5 and 3, the target's
                // animation runs at half speed for 3 seconds.
                if (mult >= 1f || dur <= 0f) return;
                target.chronometer.animation.AttachTimeScale(_timeKey, mult, dur);
                if (GearMod.Diag != null && GearMod.Diag.Value)
                    D.Line("[BIBLE] 命中延缓 " + target.name + " 时间x" + mult.ToString("0.##") + " " + dur.ToString("0") + "秒");
            }
            catch (Exception e) { D.Warn("BibleSlow.Apply 异常: " + e.Message); }
        }

        /// <summary>
        /// Every target's slowdown is attached under this one shared key object.
        /// </summary>
        private static readonly object _timeKey = new object();
        private static readonly HashSet<int> _markedOps = new HashSet<int>();
    }
}
