/*
 * Once the Grim Reaper passive's stack reaches 100, a postfix on GrimReaperPassive.AddStack gives
 * Time-type skill cooldowns in the passive's three skill arrays a second charge. Install resolves
 * the private arrays and the cooldown's max-stack storage by reflection. The postfix walks the
 * arrays on every stack gain at or above the threshold. Skills already at 2 or more charges are
 * passed over, so each cooldown object is changed only once.
 */
using System;
using System.Reflection;
using Characters;
using Characters.Actions;
using Characters.Cooldowns;
using Characters.Gear.Weapons;
using HarmonyLib;
using UnityEngine;
using GrimReaperPassive = Characters.Abilities.Weapons.GrimReaper.GrimReaperPassive;

namespace ZalmeZo
{
    // Grim Reaper — 靈魂層數達 Threshold 後，把原本 1 段充能的技能改成 2 段充能。
    //
    // 觸發點：GrimReaperPassive.AddStack 的 Postfix。
    //
    // 對 _skills / _enhancedSkills / _enhanced2Skills 中冷卻為 Time 型、maxStack < 2 的技能：
    // maxStack 設 2、stacks 補到 2、remainTime 重設為 cooldownTime。已是 2 段以上的技能不動。
    internal static class Patch_GrimReaper_DoubleCharge
    {
        private const int Threshold = 100;   // 死神被動層數門檻
        private static FieldInfo _fSkills;
        private static FieldInfo _fEnh1, _fEnh2;
        private static FieldInfo _fCdMaxStack;        // CooldownSerializer._maxStack
        /// <summary>
        /// maxStack is written through the property's setter, public or not, when one exists.
        /// Otherwise it is written straight into the auto-property's backing field held in
        /// _fMaxStackBacking.
        /// </summary>
        private static PropertyInfo _pMaxStack;       // Time.maxStack（有 property）
        private static FieldInfo _fMaxStackBacking;   // auto-prop 的後備欄位（沒有 property 時走這個）
        private static int _err;

        internal static void Install(Harmony h)
        {
            try
            {
                Type gr = typeof(GrimReaperPassive);
                _fSkills = gr.GetField("_skills", BindingFlags.NonPublic | BindingFlags.Instance);
                _fEnh1 = gr.GetField("_enhancedSkills", BindingFlags.NonPublic | BindingFlags.Instance);
                _fEnh2 = gr.GetField("_enhanced2Skills", BindingFlags.NonPublic | BindingFlags.Instance);
                _fCdMaxStack = typeof(CooldownSerializer).GetField("_maxStack", BindingFlags.NonPublic | BindingFlags.Instance);
                // Qualified explicitly because UnityEngine.Time is also in scope here.
                Type tm = typeof(Characters.Cooldowns.Time);
                _pMaxStack = tm.GetProperty("maxStack", BindingFlags.Public | BindingFlags.Instance);
                _fMaxStackBacking = tm.GetField("<maxStack>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);

                MethodInfo target = AccessTools.Method(gr, "AddStack");
                MethodInfo post = AccessTools.Method(typeof(Patch_GrimReaper_DoubleCharge), nameof(Postfix), new[] { gr });
                // _fEnh1 and _fCdMaxStack are left out of this check. Both are null-checked where
                // they are used, so their absence only narrows what gets changed.
                if (target == null || post == null || _fSkills == null || _fEnh2 == null || (_pMaxStack == null && _fMaxStackBacking == null))
                {
                    D.Err("[GRIM] 缺件 —— " + Threshold + " 层 2 段充能未安装（target=" + (target != null) + ", post=" + (post != null) +
                        ", f=" + (_fSkills != null) + "/" + (_fEnh1 != null) + "/" + (_fEnh2 != null) + ", maxStack=" + (_pMaxStack != null) + "/" + (_fMaxStackBacking != null) + "）");
                    return;
                }
                h.Patch(target, postfix: new HarmonyMethod(post));
                D.Line("[GRIM][PATCHED] GrimReaperPassive::AddStack（死神：" + Threshold + " 层 → 4 技能 2 段充能）");
            }
            catch (Exception e) { D.Err("[GRIM] Install 异常: " + e); }
        }

        private static void Postfix(GrimReaperPassive __instance)
        {
            try
            {
                int st = __instance.stack;
                // Below the threshold, the stack is logged only at multiples of 25: 0, 25, 50 and
                // 75.
                if (st < Threshold)
                {
                    if (st % 25 == 0) D.Line("[GRIM] 灵魂层数 " + st);
                    return;
                }
                EnsureDoubleCharge(__instance);
            }
            catch (Exception e) { if (_err++ < 3) D.Err("[GRIM] AddStack Postfix 异常: " + e.Message); }
        }

        /// <summary>
        /// For each qualifying skill, the method raises maxStack to 2 and mirrors that into
        /// CooldownSerializer._maxStack when the field exists. It then fills stacks to 2 and
        /// restarts remainTime at cooldownTime. Example: a skill with maxStack 1 that is
        /// mid-cooldown ends with stacks 2. A skill counts as skipped when neither the setter nor
        /// the backing field is available, or when any step throws.
        /// </summary>
        private static void EnsureDoubleCharge(GrimReaperPassive p)
        {
            int fixedCnt = 0, skipped = 0;
            foreach (FieldInfo f in new[] { _fSkills, _fEnh1, _fEnh2 })
            {
                SkillInfo[] arr = (f != null) ? f.GetValue(p) as SkillInfo[] : null;
                if (arr == null) continue;
                for (int i = 0; i < arr.Length; i++)
                {
                    SkillInfo si = arr[i];
                    if (si == null) continue;
                    Characters.Actions.Action a = si.action;
                    if (a == null) continue;
                    CooldownSerializer cd = a.cooldown;
                    if (cd == null || cd.type != CooldownSerializer.Type.Time || cd.time == null) continue;
                    // This test makes the repeated calls at 100 or more stacks do nothing for
                    // skills already converted.
                    if (cd.time.maxStack >= 2) continue;   // 已是 2 段以上 → 不動
                    try
                    {
                        bool setOk = false;
                        MethodInfo setter = _pMaxStack != null ? _pMaxStack.GetSetMethod(true) : null;
                        if (setter != null)
                        {
                            setter.Invoke(cd.time, new object[] { 2 });
                            setOk = true;
                        }
                        else if (_fMaxStackBacking != null)
                        {
                            _fMaxStackBacking.SetValue(cd.time, 2);
                            setOk = true;
                        }
                        // With no way to write maxStack, the rest is skipped so stacks never
                        // exceeds the stored maximum.
                        if (!setOk) { skipped++; continue; }
                        if (_fCdMaxStack != null) _fCdMaxStack.SetValue(cd, 2);
                        cd.time.stacks = 2;
                        cd.time.remainTime = cd.time.cooldownTime;
                        fixedCnt++;
                    }
                    catch (Exception e)
                    {
                        skipped++;
                        if (_err++ < 3) D.Err("[GRIM] 2 段充能设置失败（" + si.key + "）: " + e.Message);
                    }
                }
            }
            {
                // Logs only when some skill was touched, so later calls after every skill is
                // converted stay silent.
                if (fixedCnt > 0 || skipped > 0)
                    D.Line("[GRIM] 灵魂 " + Threshold + " 层 → 技能改 2 段充能：" + fixedCnt + " 个技能对象成功"
                        + (skipped > 0 ? "，" + skipped + " 个失败" : "（4 套 × 3 档，当前档位可直接连放两次）"));
            }
        }
    }
}
