/*
 * Dumps the operations behind each ability held by an item's attachers, and only while
 * GearMod.Diag is on. For every attacher with an _abilityComponent, Init reports the ability type
 * on each call. The details are dumped only once per component instance: the ability's scalars,
 * its trigger, the entries of its operations collection and the component's
 * _operations.components. Each operation goes through ChaseRunner, which follows an
 * _operationRunner field to its pool object and hands that to ManaProbe.DumpStormGO. Nothing is
 * written back.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Characters;
using Characters.Abilities;
using Characters.Gear.Items;
using UnityEngine;

namespace ZalmeZo
{
    // 《渡鸦》诊断探针：仅在诊断开启时，经 attacher 链输出能力、trigger、
    // 纯类 operations 与组件 _operations 的结构，并追踪各操作的 poolObject。
    internal static class RavenProbe
    {
        /// <summary>
        /// Instance IDs of ability components whose details were already dumped.
        /// </summary>
        private static readonly HashSet<int> _dumped = new HashSet<int>();

        internal static void Init(Item item)
        {
            // A null Diag entry counts as off.
            if (GearMod.Diag == null || !GearMod.Diag.Value) return;  // 探针关
            try
            {
                GearMod.EnsureAttacherFields();
                object cnt = GearMod._attacherField == null
                    ? null : GearMod._attacherField.GetValue(item);
                IEnumerable attachers = cnt == null || GearMod._attacherComponents == null
                    ? null : GearMod._attacherComponents.GetValue(cnt) as IEnumerable;
                if (attachers == null) { D.Warn("[RAVEN] attacher 链不可用"); return; }
                foreach (object attacher in attachers)
                {
                    if (attacher == null) continue;
                    // Looked up on the attacher's runtime type only; attachers without a visible
                    // _abilityComponent are skipped silently.
                    FieldInfo abilityField = attacher.GetType().GetField("_abilityComponent",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    var comp = abilityField == null ? null : abilityField.GetValue(attacher) as AbilityComponent;
                    if (comp == null) continue;
                    object ability = null;
                    try { ability = comp.ability; } catch { }
                    if (ability == null) continue;
                    D.Line("[RAVEN] attacher→ability = " + ability.GetType().FullName);
                    // Comes after the type line, so repeat calls still print that line and only
                    // the detailed dump is limited.
                    if (!_dumped.Add(((UnityEngine.Object)comp).GetInstanceID())) continue;
                    GearMod.DumpScalars(ability, ability.GetType());
                    object trigger = GetField(ability, "trigger");
                    if (trigger != null)
                    {
                        D.Line("[RAVEN] --- trigger：");
                        try { GearMod.DumpScalars(trigger, trigger.GetType()); } catch { }
                    }
                    // 纯类 operations：逐个输出并追踪 runner
                    object opsObj = GetField(ability, "operations");
                    IEnumerable ops = opsObj as IEnumerable;
                    // string implements IEnumerable over its characters, so it is excluded
                    // explicitly.
                    if (ops != null && !(opsObj is string))
                    {
                        int i = 0;
                        foreach (object op in ops)
                        {
                            // Null entries print nothing but still advance i, keeping indices
                            // aligned with positions.
                            if (op == null) { i++; continue; }
                            D.Line("[RAVEN] operations[" + i + "] = " + op.GetType().FullName);
                            try { GearMod.DumpScalars(op, op.GetType()); } catch { }
                            ChaseRunner(op);
                            i++;
                        }
                    }
                    else D.Line("[RAVEN] 纯类 operations 数组不可枚举（null 或未构建）");
                    // 组件 _operations.components：逐个输出并追踪 runner
                    FieldInfo presetField = null;
                    // Searched up from the component type because GetField with NonPublic misses
                    // private fields on base classes; a miss or a non-enumerable preset moves on
                    // to the next attacher rather than ending Init.
                    for (System.Type t = comp.GetType(); t != null && t != typeof(object); t = t.BaseType)
                    {
                        presetField = t.GetField("_operations",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (presetField != null) break;
                    }
                    if (presetField == null) { D.Line("[RAVEN] 组件 _operations 字段未找到"); continue; }
                    object preset = presetField.GetValue(comp);
                    PropertyInfo compsProp = preset == null ? null : preset.GetType().GetProperty("components");
                    IEnumerable compOps = compsProp == null ? null : compsProp.GetValue(preset) as IEnumerable;
                    if (compOps == null) { D.Line("[RAVEN] 组件 _operations.components 不可枚举"); continue; }
                    int idx = 0;
                    foreach (object op in compOps)
                    {
                        if (op == null) { idx++; continue; }
                        D.Line("[RAVEN] 组件operations[" + idx + "] = " + op.GetType().FullName);
                        try { GearMod.DumpScalars(op, op.GetType()); } catch { }
                        ChaseRunner(op);
                        idx++;
                    }
                }
            }
            catch (System.Exception e) { D.Err("[RAVEN] Init 异常: " + e.Message); }
        }

        /// <summary>
        /// Has its own catch, so one failing operation is reported as a warning and the loops in
        /// Init continue with the next entry.
        /// </summary>
        private static void ChaseRunner(object op)
        {
            try
            {
                FieldInfo runField = null;
                for (System.Type t = op.GetType(); t != null && t != typeof(object); t = t.BaseType)
                {
                    runField = t.GetField("_operationRunner",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (runField != null) break;
                }
                // Operations without the field produce no output at all, whereas a null runner or
                // pool object prints a null line.
                if (runField == null) return;
                var runner = runField.GetValue(op) as OperationRunner;
                PoolObject po = null;
                try { po = runner == null ? null : runner.poolObject; }
                catch { }
                if (po == null || po.gameObject == null)
                {
                    D.Line("[RAVEN]   >> poolObject = null");
                    return;
                }
                D.Line("[RAVEN]   >> 漩涡 poolObject = " + po.gameObject.name);
                ManaProbe.DumpStormGO(po.gameObject, "      ");
            }
            catch (System.Exception e) { D.Warn("[RAVEN] ChaseRunner 异常: " + e.Message); }
        }

        /// <summary>
        /// Returns the first field named name found walking up from the runtime type, or null when
        /// absent or unreadable; callers here pass only non-null objects.
        /// </summary>
        private static object GetField(object obj, string name)
        {
            for (System.Type t = obj.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                FieldInfo f = t.GetField(name,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null) { try { return f.GetValue(obj); } catch { return null; } }
            }
            return null;
        }
    }
}
