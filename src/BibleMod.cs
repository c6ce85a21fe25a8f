/*
 * Retunes an item's container in two passes on each Init call. The first pass sets the cooldown of
 * every OperationByTrigger ability under the container to the configured value. The second pass
 * runs once per container name and scales the AttackDamage ranges on pool objects reached through
 * any component's _operationRunner. The cooldown pass writes an absolute value, so repeating it
 * changes nothing; the damage pass multiplies current values, which is why _dmgDone gates it. Pool
 * objects met in the damage pass are collected in WorshipTemplates, and any exception ends the
 * call at the outer catch.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using Characters;
using Characters.Abilities;
using Characters.Gear.Items;
using UnityEngine;

namespace ZalmeZo
{
    // 《圣经》：改写天罚容器内 OperationByTrigger 的冷却，
    // 并把天罚投射物的 AttackDamage 按可配倍率写回。
    internal static class BibleMod
    {
        // 伤害改写时采到的天罚 prefab
        internal static readonly HashSet<PoolObject> WorshipTemplates
            = new HashSet<PoolObject>();

        // 伤害倍率按容器名记名，防多次叠乘；已处理的容器不再改写。
        private static readonly HashSet<string> _dmgDone
            = new HashSet<string>(System.StringComparer.Ordinal);

        /// <summary>
        /// Read at Init time; when an entry is null, Init falls back to 20 seconds for Cooldown and
        /// 2.0 for DamageMult.
        /// </summary>
        internal static ConfigEntry<double> Cooldown;
        internal static ConfigEntry<double> DamageMult;

        // 天罚施加的减速配置
        internal static ConfigEntry<float> SlowMult;
        internal static ConfigEntry<float> SlowSeconds;

        internal static void Init(Item item)
        {
            try
            {
                var go = GearMod.GetContainerGO(item);
                if (go == null) { D.Warn("[BIBLE] 容器 GameObject 未找到"); return; }

                // 天罚冷却：OperationByTrigger 的冷却字段可能在基类且非公开
                double cd = Cooldown != null ? Cooldown.Value : 20.0;
                bool found = false;
                // The true argument includes inactive children, so abilities on disabled objects
                // are retuned too.
                AbilityComponent[] comps = go.GetComponentsInChildren<AbilityComponent>(true);
                for (int i = 0; i < comps.Length; i++)
                {
                    if (comps[i] == null) continue;
                    object ab = null;
                    // A throwing ability getter is swallowed and treated like a missing ability.
                    try { ab = comps[i].ability; } catch { }
                    if (ab == null || ab.GetType().Name != "OperationByTrigger") continue;
                    FieldInfo f = null;
                    // Walks from the runtime type toward object because GetField with NonPublic
                    // does not return private fields declared on base classes.
                    for (Type t = ab.GetType(); t != null && t != typeof(object); t = t.BaseType)
                    {
                        f = t.GetField("_cooldownTime",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (f != null) break;
                    }
                    if (f == null) continue;
                    // The unbox requires _cooldownTime to be a float; any other type throws, and
                    // the outer catch ends Init before the damage pass.
                    float old = (float)f.GetValue(ab);
                    float newCd = (float)cd;
                    // A 0.001 tolerance skips the write when the value already matches, e.g. old
                    // 20 and configured 20.0; found is still set, so no warning follows.
                    if (System.Math.Abs(old - newCd) > 0.001f)
                    {
                        f.SetValue(ab, newCd);
                        D.Line("[BIBLE] 天罚冷却 " + old.ToString("0") + " -> " + newCd.ToString("0") + " 秒");
                    }
                    found = true;
                }
                if (!found) D.Warn("[BIBLE] 未找到 OperationByTrigger（冷却未改）");

                // 天罚伤害倍率：每个容器只改写一次
                double dmgMult = DamageMult != null ? DamageMult.Value : 2.0;
                // The && short-circuits, so a multiplier of zero or less skips the pass without
                // recording the name, and a later positive value can still apply.
                if (dmgMult > 0.0 && _dmgDone.Add(go.name))
                {
                    bool dmgFound = false;
                    Component[] all = go.GetComponentsInChildren<Component>(true);
                    for (int i = 0; i < all.Length; i++)
                    {
                        var aComp = all[i];
                        if (aComp == null) continue;
                        // _operationRunner 可能声明在基类，逐级向上查找
                        FieldInfo runField = null;
                        for (Type t = aComp.GetType(); t != null && t != typeof(object); t = t.BaseType)
                        {
                            runField = t.GetField("_operationRunner",
                                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                            if (runField != null) break;
                        }
                        if (runField == null) continue;
                        var runner = runField.GetValue(aComp) as OperationRunner;

                        PoolObject po = null;
                        try { po = runner == null ? null : runner.poolObject; }
                        catch { po = null; }
                        if (po == null || po.gameObject == null) continue;
                        // Runner 已命中：登记天罚 prefab
                        try { WorshipTemplates.Add(po); } catch { }
                        var ads = po.gameObject.GetComponentsInChildren<AttackDamage>(true);
                        for (int j = 0; j < ads.Length; j++)
                        {
                            if (ads[j] == null) continue;
                            // Math.Round on a double rounds halves to even, e.g. min 10 and max 15
                            // at x1.5 become 15 and 22 (22.5 rounds down to the even 22).
                            int newMin = (int)System.Math.Round(ads[j].minAttackDamage * dmgMult);
                            int newMax = (int)System.Math.Round(ads[j].maxAttackDamage * dmgMult);
                            D.Line("[BIBLE] 天罚伤害 " + ads[j].minAttackDamage + "-" + ads[j].maxAttackDamage
                                + " -> " + newMin + "-" + newMax + "（x" + dmgMult.ToString("0.##") + "）");
                            ads[j].minAttackDamage = newMin;
                            ads[j].maxAttackDamage = newMax;
                            dmgFound = true;
                        }
                    }
                    if (!dmgFound)
                        D.Warn("[BIBLE] 未找到天罚 AttackDamage（_operationRunner 链路也未命中）");
                }
            }
            catch (System.Exception e) { D.Err("BibleMod.Init 异常: " + e.Message); }
        }
    }
}
