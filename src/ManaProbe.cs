/*
 * Runs a one-time diagnosis per gear container of an item, writing what it finds to the D log and
 * rescaling storm damage along the way. Init gets the container GameObject from GearMod and stops
 * if that container's instance ID was already seen. It logs the item's AttackDamage ranges and
 * dumps each container OperationRunner's pooled object through DumpStormGO. It then follows
 * GearMod's reflection handles from the item to its attachers and their ability components, and
 * for an ability whose type is named BoneOfMana walks three tiers of operations. SweepAttack
 * operations have their hit-info damage multiplier rewritten, and operations that hold a runner
 * have its pooled object dumped.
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
    // 魔法骨头：每个容器实例诊断一次，输出容器与 BoneOfMana 各档操作，
    // 并把 SweepAttack 的风暴伤害倍率按 StormMult 写回。
    internal static class ManaProbe
    {
        /// <summary>
        /// Instance IDs of containers already diagnosed; since HashSet.Add returns false for a
        /// repeat, a second Init for the same container returns early and skips the storm rewrite
        /// too.
        /// </summary>
        private static readonly HashSet<int> _dumped = new HashSet<int>();

        /// <summary>
        /// Maps each SweepAttack operation object to the multiplier it had when first seen; entries
        /// are never removed in this class, so those objects stay referenced.
        /// </summary>
        private static readonly Dictionary<object, float>
            _baseMult = new Dictionary<object, float>();

        /// <summary>
        /// When this entry is null the rewrite falls back to a factor of 2.0.
        /// </summary>
        internal static ConfigEntry<double> StormMult;

        // 风暴伤害倍率：SweepAttack._hitInfo._damageMultiplier
        // 以首次见到的原值为基准 × StormMult 写回
        internal static void Init(Item item)
        {
            // The catch at the end logs any exception through D.Err, so a failure partway leaves
            // earlier rewrites in place.
            try
            {
                var go = GearMod.GetContainerGO(item);
                if (go == null) { D.Warn("[MANA] 容器 GameObject 未找到"); return; }
                // The ID is recorded before any work, so a container whose diagnosis throws later
                // is still treated as done.
                if (!_dumped.Add(((UnityEngine.Object)go).GetInstanceID())) return;
                D.Line("[MANA] ===== 魔法骨头 " + go.name + " 诊断 =====");
                // 道具本体的 AttackDamage
                AttackDamage[] host = item.GetComponentsInChildren<AttackDamage>(true);
                // Passing true to GetComponentsInChildren includes components on inactive objects.
                for (int i = 0; i < host.Length; i++)
                    D.Line("[MANA] 道具本体 AttackDamage: " + host[i].minAttackDamage + "-" + host[i].maxAttackDamage);
                // 扫容器内的 OperationRunner
                OperationRunner[] directRunners = go.GetComponentsInChildren<OperationRunner>(true);
                D.Line("[MANA] 容器 OperationRunner 数: " + directRunners.Length);
                for (int i = 0; i < directRunners.Length; i++)
                {
                    var r = directRunners[i];
                    if (r == null) continue;
                    PoolObject po = null;
                    // A throwing poolObject getter only skips that runner; the logged index is the
                    // position in directRunners, so skipped runners leave gaps.
                    try { po = r.poolObject; } catch { po = null; }
                    if (po == null || po.gameObject == null) continue;
                    D.Line("[MANA] --- 容器 poolObject[" + i + "] = " + po.gameObject.name);
                    DumpStormGO(po.gameObject, "    ");
                }

                // 经 attacher 链找到 BoneOfMana 能力组件
                bool found = false;
                // If GearMod's reflection handles or the values they read are null, or the result
                // is not IEnumerable, the whole BoneOfMana path is skipped and the warning in the
                // else branch is logged.
                object cnt = GearMod._attacherField == null ? null : GearMod._attacherField.GetValue(item);
                IEnumerable attachers = cnt == null || GearMod._attacherComponents == null
                    ? null : GearMod._attacherComponents.GetValue(cnt) as IEnumerable;
                if (attachers != null)
                {
                    foreach (object attacher in attachers)
                    {
                        if (attacher == null) continue;
                        // Looked up only on the attacher's runtime type; private fields declared
                        // on its base classes are not returned by GetField.
                        FieldInfo abilityField = attacher.GetType().GetField("_abilityComponent",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        var comp = abilityField == null ? null : abilityField.GetValue(attacher) as AbilityComponent;
                        if (comp == null) continue;
                        object ab = null;
                        try { ab = comp.ability; } catch { }
                        if (ab == null) continue;
                        string name = ab.GetType().Name;
                        D.Line("[MANA] attacher→ability = " + ab.GetType().FullName);
                        // Matching is by simple type name only, after every ability's full name
                        // has already been logged.
                        if (name != "BoneOfMana") continue;
                        // 档位字段可能在基类，逐级查找
                        FieldInfo opsField = null;
                        // Walks the component's class chain because GetField with NonPublic does
                        // not return private fields declared on a base class.
                        for (Type t = comp.GetType(); t != null && t != typeof(object); t = t.BaseType)
                        {
                            opsField = t.GetField("_operation0",
                                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                            if (opsField != null) break;
                        }
                        if (opsField == null) { D.Warn("[MANA] BoneOfManaComponent._operation0 未找到"); continue; }
                        for (int tier = 0; tier < 3; tier++)
                        {
                            // The other tiers are read from the class that declared _operation0;
                            // if one is missing, ?? falls back to _operation0 and that tier
                            // re-dumps tier 0, which the _baseMult cache keeps from compounding.
                            FieldInfo tf = opsField.DeclaringType.GetField("_operation" + tier,
                                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ?? opsField;
                            object ops = tf.GetValue(comp);
                            if (ops == null) { D.Line("[MANA] 档" + tier + " = null"); continue; }
                            // Found by name as a public property on the runtime type of the tier
                            // object.
                            PropertyInfo compsProp = ops.GetType().GetProperty("components");
                            IEnumerable list = compsProp == null ? null : compsProp.GetValue(ops) as IEnumerable;
                            if (list == null) { D.Line("[MANA] 档" + tier + " components 不可枚举"); continue; }
                            int idx = 0;
                            foreach (object op in list)
                            {
                                // Null entries still advance idx so logged indices match list
                                // positions.
                                if (op == null) { D.Line("[MANA] 档" + tier + " op[" + idx + "] = null"); idx++; continue; }
                                Type t = op.GetType();
                                D.Line("[MANA] 档" + tier + " op[" + idx + "] = " + t.FullName);
                                // Scalars are dumped before the rewrite below, so the log first
                                // shows the multiplier as this call found it.
                                GearMod.DumpScalars(op, t);
                                // SweepAttack：_hitInfo._damageMultiplier 按原值 × StormMult 写回
                                if (t.Name == "SweepAttack")
                                {
                                    try
                                    {
                                        FieldInfo hiF = null;
                                        for (Type t0 = t; t0 != null && t0 != typeof(object); t0 = t0.BaseType)
                                        { hiF = t0.GetField("_hitInfo", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); if (hiF != null) break; }
                                        FieldInfo dm = hiF == null ? null
                                            : hiF.FieldType.GetField("_damageMultiplier",
                                                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                                        if (hiF != null && dm != null)
                                        {
                                            // If the hit-info type is a value type, GetValue
                                            // returns a boxed copy; the change made on it only
                                            // reaches the operation through the write-back of hi
                                            // that follows. A non-float field makes the cast
                                            // throw, which the inner catch logs.
                                            object hi = hiF.GetValue(op);
                                            float oldv = (float)dm.GetValue(hi);
                                            // 以首次见到的原值为基准，防重入时累乘
                                            float b;
                                            // For example, an original 1.5 with StormMult 2 writes
                                            // 3.0; meeting the same operation again still uses
                                            // base 1.5 and writes 3.0 rather than 6.0.
                                            if (!_baseMult.TryGetValue(op, out b))
                                            {
                                                b = oldv; _baseMult[op] = b;
                                            }
                                            double dmgV = StormMult != null ? StormMult.Value : 2.0;
                                            // The product is computed in double and then narrowed
                                            // to float.
                                            float mul = (float)(b * dmgV);
                                            dm.SetValue(hi, mul);
                                            hiF.SetValue(op, hi);
                                            // Prints both values as percentages, e.g. base 0.5 at
                                            // x2 logs 50% -> 100%（x2）.
                                            D.Line("[MANA] 档" + tier + " 风暴伤害 " + (b * 100f).ToString("0") + "% -> " + (mul * 100f).ToString("0") + "%（x" + dmgV.ToString("0.##") + "）");
                                            // found is set only by a successful rewrite or by an
                                            // operation's pooled object; the container runners
                                            // dumped earlier do not count.
                                            found = true;
                                        }
                                        else D.Warn("[MANA] SweepAttack._hitInfo._damageMultiplier 未找到");
                                    }
                                    catch (System.Exception e) { D.Warn("[MANA] SweepAttack 改写异常: " + e.Message); }
                                }
                                FieldInfo runnerField = null;
                                for (Type t0 = t; t0 != null && t0 != typeof(object); t0 = t0.BaseType)
                                {
                                    runnerField = t0.GetField("_operationRunner",
                                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                                    if (runnerField != null) break;
                                }
                                if (runnerField != null)
                                {
                                    var runner = runnerField.GetValue(op) as OperationRunner;
                                    // Unlike the container loop, this poolObject read has no try
                                    // of its own, so an exception here ends the rest of Init
                                    // through the outer catch.
                                    PoolObject po = runner == null ? null : runner.poolObject;
                                    if (po != null && po.gameObject != null)
                                    {
                                        D.Line("[MANA]   >> poolObject = "
                                            + po.gameObject.name);
                                        DumpStormGO(po.gameObject, "      ");
                                        found = true;
                                    }
                                    else D.Line("[MANA]   >> poolObject = null");
                                }
                                idx++;
                            }
                        }
                    }
                }
                else D.Warn("[MANA] attacher 链不可用（_attacherField/_attacherComponents 为 null）");
                // Also fires when the attacher chain was unavailable, since found then stays
                // false.
                if (!found) D.Warn("[MANA] 未在 operationsByCount 中找到任何 poolObject");
            }
            catch (System.Exception e) { D.Err("ManaProbe.Init 异常: " + e.Message); }
        }

        /// <summary>
        /// Logs one line per non-UnityEngine component under g, inactive ones and g itself
        /// included: OperationRunner gets a marker, AttackDamage its range, AbilityComponent its
        /// ability's scalars, and any other component its primitive, enum and string fields plus
        /// hit-info damage multipliers.
        /// </summary>
        internal static void DumpStormGO(GameObject g, string indent)
        {
            Component[] all = g.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < all.Length; i++)
            {
                Component c = all[i];
                if (c == null) continue;
                Type t = c.GetType();
                string ns = t.Namespace ?? "";
                if (ns == "UnityEngine" || ns.StartsWith("UnityEngine.")) continue;
                // Exact type comparison, so subclasses of OperationRunner fall through to the
                // later checks.
                if (t == typeof(OperationRunner)) { D.Line(indent + t.Name + "  （内层召唤器）"); continue; }
                AttackDamage d = c as AttackDamage;
                if (d != null) { D.Line(indent + "AttackDamage: min=" + d.minAttackDamage + " max=" + d.maxAttackDamage); continue; }
                AbilityComponent ac = c as AbilityComponent;
                if (ac != null)
                {
                    D.Line(indent + "AbilityComponent<" + ac.GetType().Name + ">");
                    // Any exception here, such as a null ability, is swallowed and only the header
                    // line remains.
                    try { GearMod.DumpScalars(ac.ability, ac.ability.GetType()); } catch { }
                    continue;
                }
                // 通用：非 UnityEngine 组件的标量/枚举/字符串字段 + 伤害倍率
                FieldInfo[] fs = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                var sb = new System.Text.StringBuilder();
                for (int j = 0; j < fs.Length; j++)
                {
                    FieldInfo f = fs[j];
                    if (f.IsStatic) continue;
                    Type ft = f.FieldType;
                    try
                    {
                        // Values are appended with their default string conversion; one failing
                        // read is skipped by the catch below without losing the others.
                        if (ft.IsPrimitive || ft.IsEnum || ft == typeof(string))
                            sb.Append(f.Name + "=" + f.GetValue(c) + "  ");
                        else if (ft.Name == "AttackInfo" || ft.Name.EndsWith("HitInfo"))
                        {
                            object hit = f.GetValue(c);
                            if (hit != null)
                            {
                                // Looked up on the field's declared type, not the runtime type of
                                // the stored value.
                                FieldInfo dm = ft.GetField("_damageMultiplier",
                                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                                if (dm != null)
                                    sb.Append(f.Name + "." + dm.Name + "=" + dm.GetValue(hit) + "  ");
                            }
                        }
                    }
                    catch { }
                }
                // A component with nothing matching still gets a line, marked as having no scalar
                // fields.
                if (sb.Length > 0) D.Line(indent + t.Name + " { " + sb + "}");
                else D.Line(indent + t.Name + "（无标量字段）");
            }
        }
    }
}
