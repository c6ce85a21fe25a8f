/*
 * Makes every Nth spawned vortex a large one by parenting it under a scaled wrapper object and
 * scaling the damage multiplier of each SweepAttack beneath it. Base scale and base damage are
 * cached by instance id the first time they are seen, so a reused pool object is always reset from
 * these originals and the scaling does not compound. A wrapper left from an earlier spawn of the
 * same object is detached and destroyed before the new spawn is decided.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Characters.Operations;
using Characters.Operations.Attack;
using UnityEngine;
namespace ZalmeZo
{
    internal static class RavenStorm
    {
        internal static BepInEx.Configuration.ConfigEntry<int> Every;
        internal static BepInEx.Configuration.ConfigEntry<double> SizeMult;
        internal static BepInEx.Configuration.ConfigEntry<double> DamageMult;
        /// <summary>
        /// Keyed by the vortex transform's instance id. Entries are never removed, so the first
        /// scale seen for an id stays its base.
        /// </summary>
        private static readonly Dictionary<int, Vector3> _baseScale = new Dictionary<int, Vector3>();
        private static readonly Dictionary<int, float> _baseDmg = new Dictionary<int, float>();
        private static readonly Dictionary<int, GameObject> _wrap = new Dictionary<int, GameObject>();
        private static int _swapCount;
        private static int _diagCount;
        internal static bool Armed;
        internal static void OnVortexSpawn(PoolObject po)
        {
            try
            {
                if (po == null) return;
                int every = Every != null ? Every.Value : 3;
                // An Every of 1 or less turns the feature off, and such spawns are not counted.
                // With 3, spawns 3, 6, 9 and so on are big.
                if (every <= 1) return;
                _swapCount++;
                bool big = _swapCount % every == 0;
                float sizeMul = big ? (float)(SizeMult != null ? SizeMult.Value : 2.0) : 1f;
                float dmgMul = big ? (float)(DamageMult != null ? DamageMult.Value : 2.0) : 1f;
                Transform tr = po.transform;
                if (tr == null) return;
                // Only the first three spawns log their parent chain and the distinct type names
                // of up to 60 components. The chain stops growing once it reaches 160 characters.
                if (_diagCount < 3)
                {
                    _diagCount++;
                    string chain = "";
                    for (Transform t = tr.parent; t != null && chain.Length < 160; t = t.parent)
                        chain += "/" + t.name;
                    D.Line("[RAVEN][DIAG] go=" + tr.name + " parent链=" + (chain == "" ? "(场景根)" : chain)
                        + " scale=(" + tr.localScale.x.ToString("0.###") + "," + tr.localScale.y.ToString("0.###") + "," + tr.localScale.z.ToString("0.###") + ")");
                    try
                    {
                        Component[] comps = tr.GetComponentsInChildren<Component>(true);
                        HashSet<string> names = new HashSet<string>();
                        for (int i = 0; i < comps.Length && i < 60; i++) if (comps[i] != null) names.Add(comps[i].GetType().Name);
                        D.Line("[RAVEN][DIAG] 组件: " + string.Join(", ", names.ToArray()));
                    }
                    catch { }
                }
                int id = tr.GetInstanceID();
                Vector3 baseScale;
                if (!_baseScale.TryGetValue(id, out baseScale))
                {
                    baseScale = tr.localScale;
                    _baseScale[id] = baseScale;
                }
                GameObject oldWrap;
                if (_wrap.TryGetValue(id, out oldWrap) && oldWrap != null)
                {
                    // Detaching with worldPositionStays keeps the vortex in place, and restoring
                    // the base scale undoes any earlier change before this spawn is decided.
                    tr.SetParent(null, true);
                    tr.localScale = baseScale;
                    UnityEngine.Object.Destroy(oldWrap);
                }
                // The entry is cleared even when the stored wrapper was already destroyed.
                _wrap.Remove(id);
                if (big && sizeMul > 1f)
                {
                    GameObject w = new GameObject("RavenBigVortexWrap");
                    w.transform.position = tr.position;
                    w.transform.rotation = tr.rotation;
                    // Parented before the wrapper is scaled, so the vortex grows with it. Only x
                    // and y grow. With sizeMul 2 and a base scale of 1, lossyScale becomes 2
                    // while the local scale stays 1.
                    tr.SetParent(w.transform, true);
                    w.transform.localScale = new Vector3(sizeMul, sizeMul, 1f);
                    _wrap[id] = w;
                    D.Line("[RAVEN][DIAG] 已挂包装 ×" + sizeMul.ToString("0.##") + " lossy=" + tr.lossyScale.x.ToString("0.#"));
                }
                SweepAttack[] sweeps = null;
                try { sweeps = tr.GetComponentsInChildren<SweepAttack>(true); }
                catch { }
                if (sweeps != null)
                {
                    for (int i = 0; i < sweeps.Length; i++)
                    {
                        SweepAttack sw = sweeps[i];
                        if (sw == null) continue;
                        try
                        {
                            FieldInfo finf = null;
                            // _hitInfo may be declared on a base class, so the type chain is
                            // walked up toward object until the field is found. A SweepAttack
                            // without it is left alone.
                            for (Type ct = sw.GetType(); ct != null && ct != typeof(object); ct = ct.BaseType)
                            {
                                finf = ct.GetField("_hitInfo", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                                if (finf != null) break;
                            }
                            if (finf == null) continue;
                            object hi = finf.GetValue(sw);
                            FieldInfo ff = hi.GetType().GetField("_damageMultiplier", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                            if (ff == null) continue;
                            int sid = sw.GetInstanceID();
                            float baseDmg;
                            // The first value read for each SweepAttack is kept as its base, so a
                            // normal spawn writes back base × 1 and undoes an earlier enlargement.
                            // For example, base 1.5 with DamageMult 2 gives 3 on big spawns and
                            // 1.5 otherwise.
                            if (!_baseDmg.TryGetValue(sid, out baseDmg))
                            {
                                try { baseDmg = (float)ff.GetValue(hi); }
                                catch { baseDmg = 0f; }
                                _baseDmg[sid] = baseDmg;
                            }
                            ff.SetValue(hi, baseDmg * dmgMul);
                            // The hit-info object is written back to its field, so the change also
                            // holds if its type is a struct, where GetValue hands out a boxed
                            // copy.
                            finf.SetValue(sw, hi);
                        }
                        catch (Exception e) { D.Warn("[RAVEN] 伤害调整失败: " + e.Message); }
                    }
                }
                if (big) D.Line("[RAVEN] 第 " + _swapCount + " 次替换 → 巨型漩涡（范围×" + sizeMul.ToString("0.##") + " 伤害×" + dmgMul.ToString("0.##") + "）");
            }
            catch (Exception e) { D.Err("[RAVEN] OnVortexSpawn 异常: " + e.Message); }
        }
    }
}
