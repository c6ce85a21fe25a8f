/*
 * Adds a Harmony prefix to UpgradeObject.Attach(Character) that, for upgrades whose object name
 * contains "MadmansScream", replaces the Values held in each child ability's _stat field with a
 * fixed set of four bonuses. Install must be called with a Harmony instance first. It finds the
 * target and the prefix by reflection and patches nothing if either lookup fails. The static
 * _logged and _err fields are shared by every call and limit how often results are reported.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ZalmeZo
{
        internal static class UpgradeMadmansScreamMod
        {
            internal const string MoveText = "200%";
            /// <summary>
            /// _logged flips once, on the first call that writes any field. _err is a single
            /// counter for both error branches, so a not-found report uses up one of the three
            /// exception reports.
            /// </summary>
            static bool _logged; static int _err;
            internal static void Install(global::HarmonyLib.Harmony h)
            {
                try
                {
            // AccessTools.Method(Type, name, null, null) 遍历类型层级查继承 / 直接声明方法 → 命中
                    global::System.Reflection.MethodInfo m = global::HarmonyLib.AccessTools.Method(typeof(global::Characters.Gear.Upgrades.UpgradeObject), "Attach", new global::System.Type[] { typeof(global::Characters.Character) });
                    // Prefix is private and static, so only NonPublic | Static finds it.
                    global::System.Reflection.MethodInfo pre = typeof(UpgradeMadmansScreamMod).GetMethod("Prefix", global::System.Reflection.BindingFlags.Static | global::System.Reflection.BindingFlags.NonPublic);
                    if ((object)m == null || (object)pre == null) { D.Err("[MSCREAM] 缺件 —— 狂人之吼改造未安装（m=" + ((object)m != null) + ", pre=" + ((object)pre != null) + "）"); return; }
                    h.Patch(m, new global::HarmonyLib.HarmonyMethod(pre), null, null, null, null);
                    D.Line("[PATCHED] UpgradeObject::Attach —— 狂人之吼：追加 移动速度 +200%");
                }
                catch (global::System.Exception ex) { D.Err("[MSCREAM] 安装失败：" + ex); }
            }

            private static global::Characters.Stat.Values Want()
            {
                return new global::Characters.Stat.Values(new global::Characters.Stat.Value[]
                {
                    new global::Characters.Stat.Value(global::Characters.Stat.Category.PercentPoint, global::Characters.Stat.Kind.BasicAttackSpeed,    1.0),
                    new global::Characters.Stat.Value(global::Characters.Stat.Category.PercentPoint, global::Characters.Stat.Kind.SkillAttackSpeed,     1.0),
                    new global::Characters.Stat.Value(global::Characters.Stat.Category.PercentPoint, global::Characters.Stat.Kind.SkillCooldownSpeed, -0.8), // 技能冷却 -80%
                    new global::Characters.Stat.Value(global::Characters.Stat.Category.PercentPoint, global::Characters.Stat.Kind.MovementSpeed,        2.0)  // 移动速度 +200%
                });
            }

            /// <summary>
            /// Returns void, so the original Attach always runs afterwards and sees the stats
            /// already replaced.
            /// </summary>
            static void Prefix(global::Characters.Gear.Upgrades.UpgradeObject __instance)
            {
                // Any exception is caught here so the patched Attach still proceeds.
                try
                {
                    if (__instance == null) return;
                    string src = ((global::UnityEngine.Object)__instance).name;
                    // Case-sensitive substring match: "MadmansScream(Clone)" passes,
                    // "madmansscream" does not.
                    if (string.IsNullOrEmpty(src) || src.IndexOf("MadmansScream", global::System.StringComparison.Ordinal) < 0) return;
                    int touched = 0;
                    // Passing true also collects components on inactive children.
                    global::Characters.Abilities.AbilityComponent[] cs = __instance.GetComponentsInChildren<global::Characters.Abilities.AbilityComponent>(true);
                    for (int i = 0; i < cs.Length; i++)
                    {
                        global::Characters.Abilities.AbilityComponent c = cs[i];
                        if (c == null) continue;
                        global::Characters.Abilities.IAbility ab = c.ability;
                        if ((object)ab == null) continue;
                        // Looks only on the ability's runtime type, so a private _stat declared on
                        // a base class is not found.
                        global::System.Reflection.FieldInfo f = ab.GetType().GetField("_stat", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic);
                        // The field type must be exactly Values, so a field of a derived or other
                        // type is skipped.
                        if ((object)f == null || f.FieldType != typeof(global::Characters.Stat.Values)) continue;
                        // Replaces the whole stat set with a fresh instance from Want, so each
                        // ability gets its own object. This runs again on every Attach.
                        f.SetValue(ab, Want());
                        touched++;
                    }
                    if (touched > 0 && !_logged)
                    {
                        _logged = true;
                        D.Line("[MSCREAM] 狂人之吼已改造：普攻/技能施放 +100% / 技能冷却 -80%（原样保留）+ 移动速度 +200%（新增），共写入 " + touched + " 个 StatBonus");
                    }
                    else if (touched == 0 && _err++ < 1)
                    {
                        D.Err("[MSCREAM] 没找到带 _stat 的能力 —— 狂人之吼改造可能未生效");
                    }
                }
                catch (global::System.Exception ex) { if (_err++ < 3) D.Err("[MSCREAM] Prefix 异常：" + ex.Message); }
            }
        }
    }
