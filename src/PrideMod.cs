/*
 * Sets _maxStack on the burning object behind every VictorBeaconAttacher of an item and, when
 * diagnostics are on, dumps that structure once per attacher. Init walks the attacher chain
 * through GearMod's reflected fields. It then follows attacher._ability to the beacon and
 * beacon._burning to the burning object, which ApplyMaxStack rewrites on every call. The dump
 * covers the attacher, beacon, burning object and cooldown ability through GearMod.DumpScalars,
 * and the _onIgnite and _explosion operation lists through DumpOps, which hands pool objects to
 * ManaProbe.DumpStormGO.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using Characters;
using Characters.Abilities;
using Characters.Gear.Items;
using UnityEngine;

namespace ZalmeZo
{
    // 《骄傲》：改写 VictorBeaconBurning._maxStack（火焰攻击触发火柱次数）；
    // 诊断开启时输出 VictorBeaconAttacher / VictorBeacon / VictorBeaconBurning 的结构。
    internal static class PrideMod
    {
        // 每个 attacher 只诊断一次；_baseStack 记录首次见到的原版 _maxStack
        private static readonly HashSet<int> _dumped = new HashSet<int>();
        /// <summary>
        /// Keyed by the burning object itself; the stored value appears only in the change message
        /// and is never used to compute the new value.
        /// </summary>
        private static readonly Dictionary<object, int> _baseStack
            = new Dictionary<object, int>();

        /// <summary>
        /// Target for _maxStack; ApplyMaxStack uses 3 when this entry is null.
        /// </summary>
        internal static ConfigEntry<int> MaxStack;
        internal static ConfigEntry<int> SmallBurnChance;

        internal static void Init(Item item)
        {
            try
            {
                // Runs before _attacherField and _attacherComponents are read, and both are still
                // null-checked; a missing link ends Init with a warning.
                GearMod.EnsureAttacherFields();
                object cnt = GearMod._attacherField == null
                    ? null : GearMod._attacherField.GetValue(item);
                IEnumerable attachers = cnt == null || GearMod._attacherComponents == null
                    ? null : GearMod._attacherComponents.GetValue(cnt) as IEnumerable;
                if (attachers == null) { D.Warn("[PRIDE] attacher 链不可用"); return; }
                foreach (object attacher in attachers)
                {
                    if (attacher == null) continue;
                    // Matched by exact runtime type name, so subclasses are skipped.
                    if (attacher.GetType().Name != "VictorBeaconAttacher") continue;
                    object beacon = GetField(attacher, "_ability");
                    if (beacon == null) { D.Warn("[PRIDE] VictorBeaconAttacher._ability = null"); continue; }
                    object burning = GetField(beacon, "_burning");
                    if (burning == null) { D.Warn("[PRIDE] VictorBeacon._burning = null"); continue; }
                    // Runs before and independently of the diagnostics check, so the limit is
                    // applied on every Init call.
                    ApplyMaxStack(burning);
                    // Keyed by the attacher's instance ID, so each attacher is dumped once for the
                    // life of the static set while ApplyMaxStack keeps running.
                    if (GearMod.Diag.Value && _dumped.Add(((UnityEngine.Object)attacher).GetInstanceID()))
                    {
                        D.Line("[PRIDE] ===== VictorBeaconAttacher 诊断 =====");
                        GearMod.DumpScalars(attacher, attacher.GetType());
                        D.Line("[PRIDE] --- VictorBeacon：");
                        // Each dump is wrapped separately, so one failing object does not stop the
                        // rest.
                        try { GearMod.DumpScalars(beacon, beacon.GetType()); } catch { }
                        DumpOps(GetField(beacon, "_onIgnite"), "onIgnite");
                        D.Line("[PRIDE] --- VictorBeaconBurning：");
                        try { GearMod.DumpScalars(burning, burning.GetType()); } catch { }
                        DumpOps(GetField(burning, "_explosion"), "explosion");
                        object cd = GetField(attacher, "_cooldownAbility");
                        if (cd != null)
                        {
                            D.Line("[PRIDE] --- _cooldownAbility：");
                            try { GearMod.DumpScalars(cd, cd.GetType()); } catch { }
                        }
                    }
                }
            }
            catch (Exception e) { D.Err("[PRIDE] Init 异常: " + e.Message); }
        }

        /// <summary>
        /// Overwrites _maxStack when it differs from the target. Example: original 5 with MaxStack
        /// 3 writes 3 and reports 5 -&gt; 3 (original 5); the next call sees 3 and returns early;
        /// changing the config to 4 later reports 3 -&gt; 4 (original 5).
        /// </summary>
        private static void ApplyMaxStack(object burning)
        {
            try
            {
                // Looked up on the runtime type only, not up the hierarchy as GetField below does;
                // a private _maxStack on a base class leads to the warning.
                FieldInfo f = burning.GetType().GetField("_maxStack",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f == null) { D.Warn("[PRIDE] VictorBeaconBurning._maxStack 未找到"); return; }
                // The unbox requires an int field; any other type throws into the catch below.
                int old = (int)f.GetValue(burning);
                int basev;
                if (!_baseStack.TryGetValue(burning, out basev)) { basev = old; _baseStack[burning] = basev; }
                int v = MaxStack != null ? MaxStack.Value : 3;
                if (old == v) return;  // 已是目标值则跳过
                f.SetValue(burning, v);
                D.Line("[PRIDE] 火焰攻击触发火柱次数 _maxStack " + old + " -> " + v + "（原版 " + basev + "）");
            }
            catch (Exception e) { D.Err("[PRIDE] _maxStack 改写异常: " + e.Message); }
        }

        /// <summary>
        /// Returns the value of the first field named name found while walking from the runtime
        /// type toward object, or null when none exists or the read throws; obj must not be null,
        /// and callers check for that.
        /// </summary>
        private static object GetField(object obj, string name)
        {
            for (Type t = obj.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                FieldInfo f = t.GetField(name,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null) { try { return f.GetValue(obj); } catch { return null; } }
            }
            return null;
        }

        /// <summary>
        /// Lists each entry of sub's public components property with its scalars. For entries
        /// holding an _operationRunner, it follows the runner to its pool object and expands it. A
        /// null sub or a non-enumerable components produces a single line.
        /// </summary>
        private static void DumpOps(object sub, string label)
        {
            if (sub == null) { D.Line("[PRIDE] " + label + " = null"); return; }
            PropertyInfo compsProp = sub.GetType().GetProperty("components");
            IEnumerable list = compsProp == null ? null : compsProp.GetValue(sub) as IEnumerable;
            if (list == null) { D.Line("[PRIDE] " + label + ".components 不可枚举"); return; }
            int idx = 0;
            foreach (object op in list)
            {
                // Null entries still advance idx, so labels match list positions.
                if (op == null) { D.Line("[PRIDE] " + label + "[" + idx + "] = null"); idx++; continue; }
                Type t = op.GetType();
                D.Line("[PRIDE] " + label + "[" + idx + "] = " + t.FullName);
                try { GearMod.DumpScalars(op, t); } catch { }
                FieldInfo rf = null;
                for (Type t0 = t; t0 != null && t0 != typeof(object); t0 = t0.BaseType)
                { rf = t0.GetField("_operationRunner", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); if (rf != null) break; }
                if (rf != null)
                {
                    var runner = rf.GetValue(op) as OperationRunner;
                    PoolObject po = null;
                    try { po = runner == null ? null : runner.poolObject; }
                    catch { }
                    if (po == null || po.gameObject == null)
                        D.Line("[PRIDE]   >> poolObject = null");
                    else
                    {
                        D.Line("[PRIDE]   >> poolObject = " + po.gameObject.name);
                        ManaProbe.DumpStormGO(po.gameObject, "      ");
                    }
                }
                idx++;
            }
        }
    }
}
