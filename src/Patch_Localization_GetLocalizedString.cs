/*
 * Rewrites localized description text as the game returns it. After the game's
 * GetLocalizedString(string) runs, Postfix reads the requested key and, for descriptions this mod
 * changes, edits numbers inside the returned text and appends a red [MOD] line. Keys are matched
 * by one long chain of checks in a fixed order, and the first branch that matches returns, so an
 * earlier, broader test can shadow a later one. Most branches skip appending when the text already
 * contains a [MOD] marker. IsTwoSegmentKey, StripDistanceCritLines and FixSoulLootingDesc are
 * called only from Postfix, and three static fields cap how often the D.Line calls run.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ZalmeZo
{
    /// <summary>
    /// 在游戏取本地化文本时，给受本 mod 改动的武器/技能/精华/强化描述追加 [MOD] 说明，
    /// 并修正原文中与改动后数值不符的部分。
    /// </summary>
    [HarmonyPatch(typeof(GameResources.Localization), nameof(GameResources.Localization.GetLocalizedString), new[] { typeof(string) })]
    static class Patch_Localization_GetLocalizedString
    {
        // Harmony runs this after the game's lookup. Because __result is passed by ref, every
        // assignment here replaces the string the caller receives. No branch changes key.
        static void Postfix(string key, ref string __result)
        {
            // Everything runs inside one try. An exception from any branch or helper is caught at
            // the end, so it never reaches the game's caller, and any change already made to
            // __result stays.
            try
            {
                // Runs for every lookup, before any of the early returns below.
                Perf.Inc(8);
                // A null or empty text or key leaves the result untouched. It also guarantees that
                // every later key.IndexOf, key.Length and __result call has a non-null string.
                if (string.IsNullOrEmpty(__result) || string.IsNullOrEmpty(key)) return;
                // Only description keys go further, compared case-sensitively. Later checks that
                // use OrdinalIgnoreCase still need this exact "/desc" suffix to be reached.
                if (!key.EndsWith("/desc", StringComparison.Ordinal)) return;

                // ---- quintessence 精华描述 ----
                if (key.Equals("quintessence/ArchDemon/active/desc", StringComparison.Ordinal)
                    || key.Equals("quintessence/ShadowKnight/active/desc", StringComparison.Ordinal)
                    || key.Equals("quintessence/Balrog/active/desc", StringComparison.Ordinal)
                    || key.Equals("quintessence/RavenLord/active/desc", StringComparison.Ordinal)
                    || key.Equals("quintessence/Suonisio/active/desc", StringComparison.Ordinal))
                {
                    // One marker test covers all five keys. If any [MOD] text is already present,
                    // the block returns without touching the string.
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) >= 0) return;
                    string eff;
                    // The final else is reached only by quintessence/RavenLord/active/desc, the
                    // one key of the outer five that is not tested first.
                    if (key.Equals("quintessence/ArchDemon/active/desc", StringComparison.Ordinal))
                        eff = "携带期间魔法攻击力增幅 20%";
                    else if (key.Equals("quintessence/ShadowKnight/active/desc", StringComparison.Ordinal))
                        eff = "携带期间物理攻击力增幅 20%";
                    else if (key.Equals("quintessence/Suonisio/active/desc", StringComparison.Ordinal))
                        eff = "携带期间物理攻击力与魔法攻击力各增幅 15%";
                    else if (key.Equals("quintessence/Balrog/active/desc", StringComparison.Ordinal))
                        eff = "使用精华变身期间物理攻击力增幅 40%";
                    else
                        eff = "每只存活的乌鸦士兵使魔法攻击力增幅 10%；吸收乌鸦后 12 秒内每吸收一只再增幅 20%；"
                            + "吸收后到精华冷却结束前不再召唤新乌鸦；同时携带暗鸦君主的羽毛时，羽毛触发替换会额外召唤 1 只乌鸦士兵（同样计入这两项增幅）";
                    // Each of the five gets the shared crit sentence followed by its own effect,
                    // all inside one red color tag.
                    __result += "\n<color=#FF4040>[MOD] 此精华造成的伤害可以暴击；" + eff + "</color>";
                    return;
                }

                if (key.Equals("quintessence/Sphinx/active/desc", StringComparison.Ordinal))
                {
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                        __result += "\n<color=#FF4040>[MOD] 携带此精华时，额外提供一个决斗刻印和一个处刑刻印</color>";
                    return;
                }

                if (key.Equals("quintessence/Dwarf/active/desc", StringComparison.Ordinal))
                {
                    // The three Replace calls edit the count in simplified Chinese, traditional
                    // Chinese and English text, and they run on every call. Repeating them is
                    // harmless because the new phrase does not contain the old one.
                    __result = __result
                        .Replace("攻击敌人300次", "攻击敌人100次")
                        .Replace("攻擊敵人300次", "攻擊敵人100次")
                        .Replace("attacks an enemy 300 times", "attacks an enemy 100 times");
                    // The append is guarded separately from the edits, so the in-text count still
                    // changes when a marker already exists.
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                        __result += "\n<color=#FF4040>[MOD] 魔工学炮塔攻击敌人 300 次改为 100 次即可变成矮人王精华</color>";
                    return;
                }

                // ---- item/RavenLordsFeather 羽毛描述 ----
                if (key.Equals("item/RavenLordsFeather/desc", StringComparison.OrdinalIgnoreCase))
                {
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                    {
                        // The feather's gear text is read even when GearMod.Enabled is off,
                        // because this branch sits before the GearMod check further down and
                        // returns first.
                        string feat = GearMod.DescribeByKey(key);
                        // A leading "[MOD] " (six characters) is cut so the merged line carries
                        // the prefix only once. For example, "[MOD] X" becomes "X".
                        if (feat != null && feat.StartsWith("[MOD] ", StringComparison.Ordinal)) feat = feat.Substring(6);
                        // With no gear text, the feather sentence stands alone. Otherwise the gear
                        // text and the feather sentence are joined with a full-width semicolon.
                        __result += "\n<color=#FF4040>[MOD] " + (string.IsNullOrEmpty(feat) ? "" : feat + "；")
                            + "同时携带暗鸦君主精华时，触发替换会额外召唤 1 只乌鸦士兵（与精华同效果，存活 20 秒；存活与吸收增幅都计入它）</color>";
                    }
                    return;
                }

                // ---- quintessence/Troll/active/desc 精华：冷却 40→25 秒、效果时间 5→10 秒 ----
                if (key.Equals("quintessence/Troll/active/desc", StringComparison.Ordinal))
                {
                    // Every "5秒内" becomes "10秒内". The IndexOf test only skips the Replace when the
                    // phrase is absent.
                    if (__result.IndexOf("5秒内", StringComparison.Ordinal) >= 0)
                        __result = __result.Replace("5秒内", "10秒内");
                    // The guard looks for this branch's own marker phrase rather than bare [MOD],
                    // so an unrelated [MOD] line in the text does not block the append.
                    if (__result.IndexOf("[MOD] 冷却 40 秒", StringComparison.Ordinal) < 0)
                        __result += "\n<color=#FF4040>[MOD] 冷却 40 秒改为 25 秒；生效时间 5 秒改为 10 秒</color>";
                    return;
                }

                // ---- quintessence/Imp 精华描述 ----
                if (key.Equals("quintessence/Imp/active/desc", StringComparison.OrdinalIgnoreCase))
                {
                    if (__result.IndexOf("[MOD] 使用精华时", StringComparison.Ordinal) < 0)
                    {
                        // 2.5 is used when ImpEssenceMod.Radius is null or reading it throws. The
                        // empty catch keeps a failed read from abandoning the whole description.
                        float rr = 2.5f;
                        try { if (ImpEssenceMod.Radius != null) rr = ImpEssenceMod.Radius.Value; } catch { }
                        // Format "0.#" keeps at most one decimal and drops a trailing zero, so 2.5
                        // prints as "2.5" and 3.0 as "3".
                        __result += "\n<color=#FF4040>[MOD] 使用精华时，周围 " + rr.ToString("0.#") + " 格内的敌人 100% 被赋予火伤</color>";
                        // _impDescLogged lets this D.Line call run only on the first injection,
                        // not on every later lookup.
                        if (!_impDescLogged)
                        {
                            _impDescLogged = true;
                            D.Line("[IMP] 描述已注入（key=" + key + "，长度 " + __result.Length + "）");
                        }
                    }
                    return;
                }

                // ---- upgrade/Melanophobia 黑暗恐惧——击杀黑暗敌人层数 +2（原版 1）----
                if (key.Equals("upgrade/Melanophobia/desc", StringComparison.OrdinalIgnoreCase))
                {
                    // The guard tests this branch's own marker phrase. The key match above is
                    // case-insensitive, so "Upgrade/Melanophobia/desc" also lands here.
                    if (__result.IndexOf("[MOD] 每次击杀黑暗敌人叠加", StringComparison.Ordinal) < 0)
                    {
                        __result += "\n<color=#FF4040>[MOD] 每次击杀黑暗敌人叠加 2 层（原版 1 层）；上限仍为 32 层</color>";
                        // Same once-only pattern as the Imp branch, using _melanoDescLogged.
                        if (!_melanoDescLogged)
                        {
                            _melanoDescLogged = true;
                            D.Line("[MELANO] 描述已注入（key=" + key + "，长度 " + __result.Length + "）");
                        }
                    }
                    return;
                }

                // ---- skill/SoulLooting* 修正描述（5% 错、1/2 错）----
                if (key.StartsWith("skill/SoulLooting", StringComparison.Ordinal))
                {
                    // FixSoulLootingDesc rewrites the percentages and the on-hit phrase before the
                    // marker test. It therefore applies to every key starting with
                    // skill/SoulLooting on every call, whether or not a marker exists.
                    __result = FixSoulLootingDesc(__result);
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                        __result += "\n<color=#FF4040>[MOD] 击杀增幅 1%/层（上限 50 层 = 50%）；受到伤害掉 1 层</color>";
                    return;
                }

                // ---- weapon/Thief* 描述 ----
                bool isThiefKey = key.Equals("weapon/Thief/desc", StringComparison.Ordinal)
                    || key.Equals("weapon/Thief_2/desc", StringComparison.Ordinal)
                    || key.Equals("weapon/Thief_3/desc", StringComparison.Ordinal)
                    || key.Equals("weapon/Thief_4/desc", StringComparison.Ordinal);
                // Only the four exact Thief keys enter, so a key such as "weapon/Thief_5/desc"
                // does not.
                if (isThiefKey)
                {
                    // Maps the key to the gold count it writes: Thief_4 gives 5, Thief_3 gives 4,
                    // Thief_2 gives 3, and plain weapon/Thief gives 0, which skips both in-text
                    // edits.
                    int tLevel = key.IndexOf("Thief_4/desc", StringComparison.Ordinal) >= 0 ? 5
                        : key.IndexOf("Thief_3/desc", StringComparison.Ordinal) >= 0 ? 4
                        : key.IndexOf("Thief_2/desc", StringComparison.Ordinal) >= 0 ? 3 : 0;
                    // When the looked-for phrase is absent, the Chinese and English gold count of
                    // 2 is replaced with tLevel. For example, Thief_3 turns "掉落2硬币" into "掉落4硬币".
                    if (tLevel > 0 && __result.IndexOf("掉" + tLevel + "硬币", StringComparison.Ordinal) < 0)
                    {
                        __result = __result
                            .Replace("掉落2硬币", "掉落" + tLevel + "硬币")
                            .Replace("gain 2 Gold", "gain " + tLevel + " Gold");
                    }
                    // Only Thief_3 and Thief_4 (tLevel 4 or 5) change the 15% chance to 20%, in
                    // Chinese and English.
                    if (tLevel >= 4 && __result.IndexOf("20%概率", StringComparison.Ordinal) < 0)
                    {
                        __result = __result
                            .Replace("有15%概率", "有20%概率")
                            .Replace("15% chance", "20% chance");
                    }
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                    {
                        // For plain Thief (tLevel 0), addN is empty, so the line holds only the
                        // gold-spending sentence. Thief_2 yields "普攻掉币 2 改为 3；" without the chance
                        // clause, and Thief_4 yields "…改为 5，掉币率 15% 改为 20%；".
                        string addN = tLevel > 0
                            ? "普攻掉币 2 改为 " + tLevel + (tLevel >= 4 ? "，掉币率 15% 改为 20%" : "") + "；"
                            : "";
                        __result += "\n<color=#FF4040>[MOD] " + addN
                            + "每消耗 2000 金币，伤害 +1%（图标显示层数）</color>";
                    }
                    return;
                }

                // ---- weapon/GlacialSkull* 描述 ----
                if (key.Equals("weapon/GlacialSkull/desc", StringComparison.Ordinal))
                {
                    // The base GlacialSkull tier only gets the appended line; its text is not
                    // edited.
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                        __result += "\n<color=#FF4040>[MOD] 受击自动冬眠（冷却 30 秒）</color>";
                    return;
                }
                if (key.Equals("weapon/GlacialSkull_2/desc", StringComparison.Ordinal))
                {
                    // Both Chinese phrasings are rewritten from 3% to 6% before the guard, so the
                    // rewrite applies even when a marker is present.
                    __result = __result.Replace("有3%几率", "有6%几率").Replace("有3%的機率", "有6%的機率");
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                        __result += "\n<color=#FF4040>[MOD] 普攻结冰 3% 改为 6%；受击自动冬眠（冷却 20 秒）</color>";
                    return;
                }
                if (key.Equals("weapon/GlacialSkull_3/desc", StringComparison.Ordinal))
                {
                    // Same pattern as GlacialSkull_2, with 10% in place of 6%.
                    __result = __result.Replace("有3%几率", "有10%几率").Replace("有3%的機率", "有10%的機率");
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                        __result += "\n<color=#FF4040>[MOD] 普攻结冰 3% 改为 10%；划破冰河随时可放、出手速度 ×1.5；技能后放的划破冰河必定结冰；每 5 秒周围结冰 10% 改为 20%；受击自动冬眠（冷却 10 秒）</color>";
                    return;
                }

                // ---- weapon/Thor* 描述（各段文案各不相同）----
                if (key.StartsWith("weapon/Thor", StringComparison.Ordinal))
                {
                    // Thor returns early when any marker exists, before the level is even
                    // computed.
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) >= 0) return;
                    // The level comes from a substring anywhere in the key. "weapon/Thor_3/desc"
                    // gives 3, and a key with none of _2, _3 or _4 gives 1.
                    int thorLv = key.IndexOf("Thor_4", StringComparison.Ordinal) >= 0 ? 4
                        : key.IndexOf("Thor_3", StringComparison.Ordinal) >= 0 ? 3
                        : key.IndexOf("Thor_2", StringComparison.Ordinal) >= 0 ? 2 : 1;
                    // Two-segment keys such as "weapon/Thor_2/desc" get the per-level line. Deeper
                    // keys get text only at level 4; lower levels of deeper keys return unchanged.
                    if (IsTwoSegmentKey(key))
                    {
                        if (thorLv == 1)
                            __result += "\n<color=#FF4040>[MOD] 普攻第 2 段起每段带雷霆（原版仅第 3、5 段）</color>";
                        else if (thorLv == 2)
                            __result += "\n<color=#FF4040>[MOD] 雷霆之力上限 6 改为 9；普攻第 2 段起每段带雷霆（原版仅第 3、5 段）</color>";
                        else if (thorLv == 3)
                            __result += "\n<color=#FF4040>[MOD] 雷霆之力上限 9 改为 12；普攻第 2 段起每段带雷霆（原版仅第 3、5 段）</color>";
                        else
                            __result += "\n<color=#FF4040>[MOD] 雷霆之力上限 9 改为 12；技能回力 3 改为 4；替换回力 2 改为 4；普攻第 2 段起每段带雷霆（原版仅第 3、5 段）</color>";
                    }
                    else if (thorLv == 4)
                    {
                        __result += "\n<color=#FF4040>[MOD] 替换实际获得 4 点雷霆之力（原版 2）</color>";
                    }
                    return;
                }

                // ---- weapon/Wizard_2/3/4 描述 ----
                if (key.Equals("weapon/Wizard_2/desc", StringComparison.Ordinal)
                    || key.Equals("weapon/Wizard_3/desc", StringComparison.Ordinal)
                    || key.Equals("weapon/Wizard_4/desc", StringComparison.Ordinal))
                {
                    // Both the cooldown removal and the append sit inside this guard, so a text
                    // that already has a marker is returned exactly as received.
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                    {
                        // Wizard_4 first removes the 50-second cooldown note in Chinese and
                        // English, then appends. Wizard_3 and Wizard_2 only append, with +15% and
                        // +10% respectively.
                        if (key.EndsWith("Wizard_4/desc", StringComparison.Ordinal))
                        {
                            __result = __result
                                .Replace("（冷却时间：50秒）", "")
                                .Replace("(Cooldown: 50 seconds)", "");
                            __result += "\n<color=#FF4040>[MOD] 超越取消 50 秒冷却（魔力满即可再进）；对处于火伤状态的敌人造成的伤害 +20%；魔力上限 150 改为 200</color>";
                        }
                        else if (key.EndsWith("Wizard_3/desc", StringComparison.Ordinal))
                            __result += "\n<color=#FF4040>[MOD] 对处于火伤状态的敌人造成的伤害 +15%；魔力上限 150 改为 200</color>";
                        else
                            __result += "\n<color=#FF4040>[MOD] 对处于火伤状态的敌人造成的伤害 +10%</color>";
                    }
                    return;
                }

                // ---- weapon/Samurai_2 描述 ----
                if (key.Equals("weapon/Samurai_2/desc", StringComparison.Ordinal))
                {
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                        __result += "\n<color=#FF4040>[MOD] 替换 +200 能量、下次技能能量翻倍；替换斩每刀 1 层印记</color>";
                    return;
                }

                // ---- skill/IlSeom 描述 ----
                if (key.Equals("skill/IlSeom/desc", StringComparison.Ordinal))
                {
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                        __result += "\n<color=#FF4040>[MOD] 命中印记满（9 层）的敌人时，一闪立刻结束冷却，可接连再闪</color>";
                    return;
                }

                // ---- weapon/Warrior* 描述 ----
                if (key.Length > 18 && key.StartsWith("weapon/Warrior", StringComparison.Ordinal)
                    && key.EndsWith("/desc", StringComparison.Ordinal)
                    && key.IndexOf("/active/", StringComparison.Ordinal) < 0)
                {
                    // Every Warrior description key outside an /active/ path lands here, whatever
                    // its tier, and gets the same line. The "\n" inside the color tag splits it
                    // over two lines.
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                        __result += "\n<color=#FF4040>[MOD] 蓄力（集中精神）期间受到的伤害 -50%；\n蓄力速度 +300%</color>";
                    return;
                }

                // ---- weapon/LivingArmor* 描述 ----
                if (key.Equals("weapon/LivingArmor_2/desc", StringComparison.Ordinal))
                {
                    // LivingArmor_2 and plain LivingArmor are matched exactly. Other LivingArmor
                    // tiers fall through to the later checks.
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                        __result += "\n<color=#FF4040>[MOD] 稳定状态首个技能不耗灵魂之火并立即刷冷却；替换立即回满 100 灵魂之火</color>";
                    return;
                }
                if (key.Equals("weapon/LivingArmor/desc", StringComparison.Ordinal))
                {
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                        __result += "\n<color=#FF4040>[MOD] 替换回能 50（原版 30）</color>";
                    return;
                }

                // ---- skill/Highlight* 描述 ----
                if (key.StartsWith("skill/Highlight", StringComparison.Ordinal)
                    && key.EndsWith("/desc", StringComparison.Ordinal))
                {
                    // Any skill key starting with skill/Highlight gets the same text. The "\n"
                    // splits it over two lines within one color tag.
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                        __result += "\n<color=#FF4040>[MOD] 在空中（未落地）时可以再释放一次高潮，\n这次不消耗冷却（一次滞空最多追加一次）</color>";
                    return;
                }

                // ---- weapon/Clown* 描述 ----
                if (key.StartsWith("weapon/Clown", StringComparison.Ordinal)
                    && key.EndsWith("/desc", StringComparison.Ordinal)
                    && key.IndexOf("/active/", StringComparison.Ordinal) < 0)
                {
                    // Same shape as the Warrior test: every Clown description outside /active/
                    // gets one shared line.
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                        __result += "\n<color=#FF4040>[MOD] 空中普攻可连 2 次；替换技空中跳两次，第二次再扔一轮匕首</color>";
                    return;
                }

                // ---- skill/Predation* 描述 ----
                if (key.StartsWith("skill/Predation", StringComparison.Ordinal)
                    && key.EndsWith("/desc", StringComparison.Ordinal))
                {
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                    {
                        // Every Predation description gets the damage-type sentence. _2, _3 and _4
                        // add their heal amounts of 2, 3 and 5, and _4 also starts a second line
                        // about the bite.
                        string predLine = "\n<color=#FF4040>[MOD] 伤害属性由魔法改为物理";
                        if (key.Equals("skill/Predation_2/desc", StringComparison.Ordinal))
                            predLine += "；击杀敌人后回复 2 点生命（原版 1 点）";
                        else if (key.Equals("skill/Predation_3/desc", StringComparison.Ordinal))
                            predLine += "；击杀敌人后回复 3 点生命（原版 1 点）";
                        else if (key.Equals("skill/Predation_4/desc", StringComparison.Ordinal))
                            predLine += "；击杀敌人后回复 5 点生命（原版 1 点）\n撕咬改为「捕食起手即刻触发」，原版需击杀才放";
                        // The closing tag is added once, after all the clauses.
                        __result += predLine + "</color>";
                    }
                    return;
                }

                // ---- GearMod 装备说明（item/xxx/desc）----
                if (GearMod.Enabled != null && GearMod.Enabled.Value)
                {
                    string gearLine = null;
                    // Only item keys longer than 10 characters are passed to
                    // GearMod.DescribeByKey, and only while GearMod.Enabled is set.
                    bool gearKey = key.Length > 10
                        && key.StartsWith("item/", StringComparison.Ordinal);
                    if (gearKey)
                    {
                        gearLine = GearMod.DescribeByKey(key);
                        // A null from GearMod.DescribeByKey lets control fall through to the later
                        // branches. A non-null result returns here even when a marker blocks the
                        // append.
                        if (gearLine != null)
                        {
                            // gearLine is appended without a "[MOD] " prefix being added here,
                            // unlike the other branches.
                            if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                                __result += "\n<color=#FF4040>" + gearLine + "</color>";
                            return;
                        }
                    }
                }

                // ---- weapon/StoneMonkey* 描述（分身修正 + 上+攻召唤） ----
                if (key.Length > 20 && key.StartsWith("weapon/StoneMonkey", StringComparison.Ordinal))
                {
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                    {
                        // monkeyHp is true for tiers _3 and _4, which add the summon clause. Only
                        // _4 also gets the release clause, so "weapon/StoneMonkey_4/desc" ends up
                        // with three clauses.
                        bool monkeyHp = key.IndexOf("StoneMonkey_3", StringComparison.Ordinal) >= 0
                                     || key.IndexOf("StoneMonkey_4", StringComparison.Ordinal) >= 0;
                        // Every StoneMonkey key longer than 20 characters returns from this block,
                        // with or without a marker.
                        string mline = "[MOD] 替换进场 +50 能量；分身伤害视为本体";
                        if (monkeyHp)
                            mline += "；↑+攻击 一次召唤全部分身";
                        if (key.IndexOf("StoneMonkey_4", StringComparison.Ordinal) >= 0)
                            mline += "；松手即出强化伤害（免蓄力）";
                        __result += "\n<color=#FF4040>" + mline + "</color>";
                    }
                    return;
                }

                // ---- weapon/Genie_2/3 疾驰分身描述（_2 每段 2 个，_3 每段 3 个 + 放技能召 6 个）----
                if (key.Length > 14 && IsTwoSegmentKey(key))
                {
                    // The outer test passes only two-segment keys longer than 14 characters. Any
                    // such key other than Genie_2 or Genie_3 falls through to the checks below.
                    if (key.Equals("weapon/Genie_2/desc", StringComparison.Ordinal)
                        || key.Equals("weapon/Genie_3/desc", StringComparison.Ordinal))
                    {
                        if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                        {
                            // Genie_3 places its six-on-skill and three-per-dash clauses in front
                            // of the shared damage clause, and Genie_2 places its two-per-dash
                            // clause there.
                            string genieLine = "分身伤害按本体结算";
                            if (key.Equals("weapon/Genie_3/desc", StringComparison.Ordinal))
                                genieLine = "放技能召出 6 个疾驰分身、疾驰每段召出 3 个；" + genieLine;
                            else if (key.Equals("weapon/Genie_2/desc", StringComparison.Ordinal))
                                genieLine = "疾驰每段召出 2 个疾驰分身；" + genieLine;
                            // genieBefore holds the length before appending so the log line can
                            // show both sizes.
                            int genieBefore = __result.Length;
                            __result += "\n<color=#FF4040>[MOD] " + genieLine + "</color>";
                            // The post-increment shares one counter with the else branch. The
                            // first six passes through either log call write, and later passes
                            // only keep counting.
                            if (_genieDescLog++ < 6)
                            {
                                D.Line("[GENIEDESC] " + key + " 原文 " + genieBefore + " 字符 → 追加后 " + __result.Length + " 字符");
                            }
                        }
                        else if (_genieDescLog++ < 6)
                        {
                            // When a marker already exists, this still logs within the same
                            // six-entry cap and leaves the text as it is.
                            D.Line("[GENIEDESC] " + key + " 原文已含 [MOD]，未重复追加；长度 " + __result.Length);
                        }
                        return;
                    }
                }

                // ---- skill/FlameBoots* 疾风冷却 20s → 10s ----
                if (key.Length > 14 && key.StartsWith("skill/FlameBoots", StringComparison.Ordinal)
                    && key.IndexOf("Polymorph", StringComparison.Ordinal) < 0)
                {
                    // Keys containing "Polymorph" are excluded by the test above and continue to
                    // the later branches.
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                    {
                        string flameLine = "冷却 20 秒 改为 10 秒";
                        // Keys starting with skill/FlameBoots_3 add the clause about keeping only
                        // the dash made on cast.
                        if (key.StartsWith("skill/FlameBoots_3", StringComparison.Ordinal))
                            flameLine += "；取消持续期间的周期性自动突进，只保留释放时的一次突进（伤害、无敌、移速不变）";
                        __result += "\n<color=#FF4040>[MOD] " + flameLine + "</color>";
                    }
                    return;
                }

                // ---- weapon/Prisoner* 囚犯：卷轴保留 + 开箱掉 2 个卷轴 ----
                if (key.Length > 18 && key.StartsWith("weapon/Prisoner", StringComparison.Ordinal)
                    && key.IndexOf("/active/", StringComparison.Ordinal) < 0)
                {
                    // Every Prisoner key longer than 18 characters and outside /active/ returns
                    // here, receiving the line when no marker exists.
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                        __result += "\n<color=#FF4040>[MOD] 替换头骨时，卷轴 buff 保留；开箱掉 2 个技能卷轴</color>";
                    return;
                }

                // ---- weapon/Mummy* 激光枪描述 ----
                if (key.Length > 18 && key.StartsWith("weapon/Mummy", StringComparison.Ordinal)
                    && key.EndsWith("/desc", StringComparison.Ordinal)
                    && key.IndexOf("/active/", StringComparison.Ordinal) < 0)
                {
                    // Mummy keys must also end in /desc, which line-level filtering above already
                    // guarantees.
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                        __result += "\n<color=#FF4040>[MOD] 激光枪光束穿透一整排；各枪掉率相同</color>";
                    return;
                }

                // ---- skill/SwordOfFate_2 描述 ----
                if (key == "skill/SwordOfFate_2/desc")
                {
                    // == on strings compares ordinally and case-sensitively, the same as the
                    // Equals(Ordinal) checks above.
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                        __result += "\n<color=#FF4040>[MOD] 不用蓄力：点按直接打出强化版（7.13 倍伤害 + 强化剑气 + 420 魔力），原版需按住到「集中精神」完成才会强化</color>";
                    return;
                }

                // ---- weapon/KingArthur 亚瑟王描述 ----
                if (key == "weapon/KingArthur/desc")
                {
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                        __result += "\n<color=#FF4040>[MOD] 魔力满时 ↑+<key=\"attack\"> 直接释放最终光辉（伤害后回断剑并清空魔力）；剑气按原版最强一放计算</color>";
                    return;
                }

                // ---- weapon/Alchemist_2/3 描述 ----
                if (key == "weapon/Alchemist_2/desc" || key == "weapon/Alchemist_3/desc")
                {
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                        __result += "\n<color=#FF4040>[MOD] 不稳定召唤不占技能槽（两槽都给瓶子技能）；↑+<key=\"attack\"> 手动释放不稳定召唤</color>";
                    return;
                }

                // ---- weapon/Predator 捕食者描述（伤害减免说明 + 击杀返还说明）----
                if (key == "weapon/Predator/desc" || key == "weapon/Predator_2/desc")
                {
                    // Predator_2 adds the parenthetical about the finishing blow; plain Predator
                    // gets only the two shared clauses.
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                        __result += "\n<color=#FF4040>[MOD] 技能期间受伤 -30%" + (key == "weapon/Predator_2/desc" ? "（最终一击按原版 60% 取高）" : "") + "；技能期间击杀返还该技能 30% 冷却</color>";
                    return;
                }

                // ---- weapon/GrimReaper 死亡之神描述（满灵 2 层技能充能说明）----
                if (key == "weapon/GrimReaper/desc")
                {
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                        __result += "\n<color=#FF4040>[MOD] 灵魂满 100 层后 4 个技能变 2 段充能（可连放两次）</color>";
                    return;
                }

                // ---- skill/DarkWave* 描述（移动释放说明）----
                if (key == "skill/DarkWave/desc" || key == "skill/DarkWave_2/desc")
                {
                    // DarkWave_2 adds the no-charge clause; plain DarkWave gets only the movement
                    // sentence.
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                        __result += "\n<color=#FF4040>[MOD] 施放过程中可以移动" + (key == "skill/DarkWave_2/desc" ? "；无需蓄力，点按即释放强化剑气" : "") + "</color>";
                    return;
                }

                // ---- weapon/RockStar* 摇滚描述 ----
                if (key.StartsWith("weapon/RockStar", StringComparison.OrdinalIgnoreCase)
                    && key.EndsWith("/desc", StringComparison.OrdinalIgnoreCase)
                    && IsTwoSegmentKey(key))
                {
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                    {
                        // Builds "<color=#FF4040>40秒</color>", a nested color tag that recolors
                        // only the cooldown number inside the game's text.
                        string color40 = "<color=#FF4040>" + 40 + "秒</color>";
                        // Only the first "80秒" is replaced. The text is cut before it and resumed
                        // 3 characters later, the length of "80秒", so "冷却80秒。" becomes
                        // "冷却<color=#FF4040>40秒</color>。".
                        int rhPos = __result.IndexOf("80秒", StringComparison.Ordinal);
                        if (rhPos >= 0)
                            __result = __result.Substring(0, rhPos) + color40 + __result.Substring(rhPos + 3);
                        // The ints 40 and 20 are concatenated into the string, so the line reads
                        // "…改为 40 秒…每秒 -20".
                        __result += "\n<color=#FF4040>[MOD] 乐队登场冷却 80 秒改为 " + 40 + " 秒（固定，不吃冷却加速）；停奏后层数不再瞬清，改为能量每秒 -" + 20 + "</color>";
                    }
                    return;
                }

                // ---- Upgrade/Aging 衰老描述 ----
                if (string.Equals(key, "Upgrade/Aging/desc", StringComparison.OrdinalIgnoreCase))
                {
                    // string.Equals with OrdinalIgnoreCase lets keys differing only in letter case
                    // match. The branches down to Paranoia use the same kind of test.
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                        __result += "\n<color=#FF4040>[MOD] 原效果已取消，改为：玩家与所有敌人的时间流速每秒 -1%、最多 -50%（50 秒到顶后归零重新累计）；你造成与受到的伤害各 +50% 常驻；卸下即恢复</color>";
                    return;
                }
                // ---- Upgrade/BoneShield 骨盾描述 ----
                if (string.Equals(key, "Upgrade/BoneShield/desc", StringComparison.OrdinalIgnoreCase))
                {
                    // The whole appended sentence replaces nothing in the game's text; that text
                    // stays above it.
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                        __result += "\n<color=#FF4040>[MOD] 原效果已取消，改为：每次受到伤害固定消耗 3 个碎骨并完全抵消（不足则无法抵消）；每累计损失 3 个碎骨，物攻与魔攻 +1%（可叠加、无上限，所有碎骨消耗都计入；卸下清零、重装重新计数）</color>";
                    return;
                }
                // ---- Upgrade/ContractOfDeath 描述 ----
                if (string.Equals(key, "Upgrade/ContractOfDeath/desc", StringComparison.OrdinalIgnoreCase))
                {
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                        __result += "\n<color=#FF4040>[MOD] 普攻伤害增幅 30% 改为 70%；判定窗口 1 秒 改为 2 秒；未命中惩罚扣血 2 改为 5</color>";
                    return;
                }
                // ---- upgrade/ReadyToDie 描述 ----
                if (string.Equals(key, "Upgrade/ReadyToDie/desc", StringComparison.OrdinalIgnoreCase))
                {
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                        __result += "\n<color=#FF4040>[MOD] 原效果已取消，改为：被击中后 5 秒内，造成伤害与受到的伤害都增幅 100%（再次受击刷新 5 秒）</color>";
                    return;
                }
                // ---- Upgrade/Weakling 描述 ----
                if (string.Equals(key, "Upgrade/Weakling/desc", StringComparison.OrdinalIgnoreCase))
                {
                    // Weakling and MadmansScream only append extra effects and leave the game's
                    // text as it is.
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                        __result += "\n<color=#FF4040>[MOD] 额外增加：技能冷却速度 150%、集中精神（蓄力）速度 1000%、技能伤害增幅 50%（独立乘区，不被面板稀释）</color>";
                    return;
                }
                // ---- Upgrade/MadmansScream 描述 ----
                if (string.Equals(key, "Upgrade/MadmansScream/desc", StringComparison.OrdinalIgnoreCase))
                {
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                        __result += "\n<color=#FF4040>[MOD] 额外增加：移动速度增加 200%</color>";
                    return;
                }
                // ---- Upgrade/HeadsOrTails 描述 ----
                if (string.Equals(key, "Upgrade/HeadsOrTails/desc", StringComparison.OrdinalIgnoreCase))
                {
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                        __result += "\n<color=#FF4040>[MOD] 原效果已取消，改为：每清理一张有敌人的地图判定一次——50% 原地刷出一个大宝箱（装备 / 头骨 / 精华 各 1 件，只能拿其中 1 件），50% 失去最大生命的 10%（可以致死）</color>";
                    return;
                }
                // ---- Upgrade/BigEater 描述 ----
                if (string.Equals(key, "Upgrade/BigEater/desc", StringComparison.OrdinalIgnoreCase))
                {
                    // One long sentence in a single color tag. Any line breaks come only from the
                    // game's own text wrapping.
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                        __result += "\n<color=#FF4040>[MOD] 原效果已取消，改为：拾取宝珠不再回复体力；吃食粮（商店或 NPC 给的食物）时层数额外 +2；每颗宝珠：生命上限 +10（20 颗封顶 +200）、体型增加 5%（20 颗封顶 100%）；第 21 颗起每颗额外：伤害增幅 2%、受到伤害减少 2%（层间加算）；最多 30 层；按 Q 可临时关掉体型加成（回到原体型，钻窄地形用），再按恢复（只改体型，生命上限与增伤减伤都不受影响）</color>";
                    return;
                }
                // ---- upgrade/TheLastPresent 描述 ----
                if (string.Equals(key, "upgrade/TheLastPresent/desc", StringComparison.OrdinalIgnoreCase))
                {
                    // The inner color tag nests inside the red one to highlight the stack cap.
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                        __result += "\n<color=#FF4040>[MOD] 击杀不再直接掉炸弹，改为存起来：每击杀 1 个敌人库存 +1（<color=#FFD040>上限 200 层</color>，HUD 角标显示层数）；每层额外 +5% 炸弹体型与爆炸范围；存满后按 Q 在自己脚边放一颗炸弹，伤害 ×(1 + 层数 × 20%)（100 层 ×21、200 层 ×41），放完清零，只伤敌人；与「大胃王」同时装备且 Q 被占用时改用 Shift + Q</color>";
                    return;
                }
                // ---- upgrade/TimeLimitedLife 描述 ----
                if (string.Equals(key, "upgrade/TimeLimitedLife/desc", StringComparison.OrdinalIgnoreCase))
                {
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                    {
                        // The language is chosen from whether the returned text contains "疾驰".
                        // With it, the whole text becomes the Chinese sentence; without it, the
                        // English one, so any other language is shown in English.
                        bool zh2 = __result.IndexOf("疾驰", StringComparison.Ordinal) >= 0;
                        // The returned text is discarded and replaced here, not edited.
                        __result = zh2
                            ? "疾驰冷却消失。每通过一张地图，损失当前体力的 10%。"
                            : "Dash cooldown is removed. Lose 10% of your current HP each time you clear a map.";
                        // The marker test runs before the replacement, so a text already carrying
                        // [MOD] is kept exactly as received.
                        __result += "\n<color=#FF4040>[MOD] 原版「同一地图疾驰 5 次（首领图 10 次）后，每次疾驰消耗 2 点生命」已移除；代价改为每换一张地图扣 10% 当前体力</color>";
                    }
                    return;
                }
                // ---- upgrade/Paranoia 偏执描述（刺丛只伤敌 + 间隔 5→3s）----
                if (string.Equals(key, "upgrade/Paranoia/desc", StringComparison.OrdinalIgnoreCase))
                {
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                    {
                        // Paranoia only appends; the game's text is left as it is.
                        __result += "\n<color=#FF4040>[MOD] 荆棘丛只对敌人造成伤害；生成间隔 5 秒改为 3 秒</color>";
                    }
                    return;
                }
                // ---- weapon/Skeleton_Sword_3/4：普攻创伤几率 + 破伤风跳伤 ----
                if (key == "weapon/Skeleton_Sword_3/desc" || key == "weapon/Skeleton_Sword_4/desc")
                {
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                    {
                        // sword4 is true only for Skeleton_Sword_4. It selects 20% over 15% and
                        // adds the bleed clause.
                        bool sword4 = key == "weapon/Skeleton_Sword_4/desc";
                        int woundPct = sword4 ? 20 : 15;
                        // The Chinese phrase is rewritten with woundPct. For Skeleton_Sword_3,
                        // "有10%几率赋予创伤效果" becomes "有15%几率赋予创伤效果".
                        __result = __result.Replace("有10%几率赋予创伤效果", "有" + woundPct + "%几率赋予创伤效果");
                        __result += "\n<color=#FF4040>[MOD] 普攻创伤 10% 改为 " + woundPct + "%"
                            + (sword4 ? "；施加创伤立即结算一次流血" : "")
                            + "；破伤风每跳 3 改为 " + 10 + "</color>";
                    }
                    return;
                }
                // ---- weapon/Berserker* 描述 ----
                if (key.Length > 20 && key.StartsWith("weapon/Berserker", StringComparison.Ordinal)
                    && key.EndsWith("/desc", StringComparison.Ordinal)
                    && key.IndexOf("/active/", StringComparison.Ordinal) < 0)
                {
                    // The ints 50, 30 and 40 are concatenated into the sentence as written.
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                        __result += "\n<color=#FF4040>[MOD] ↑+攻击：消耗当前生命值 " + 50 + "%，期间受击攻速 +50% 常驻、受到伤害 -50%，持续时间 " + 30 + " 秒，冷却 " + 40 + " 秒</color>";
                    return;
                }
                // ---- weapon/Skeleton_Spear_3/4：疾驰增伤持续与伤害 ----
                if (key.Length > 20 && key.StartsWith("weapon/Skeleton_Spear_", StringComparison.Ordinal))
                {
                    // spSlash is the second '/' in the key. For "weapon/Skeleton_Spear_3/desc",
                    // the first slash is at 6 and the second at 23.
                    int spSlash = key.IndexOf('/', key.IndexOf('/') + 1);
                    // spTwoSeg holds when no third '/' follows, the same rule as IsTwoSegmentKey.
                    bool spTwoSeg = spSlash > 0 && key.IndexOf('/', spSlash + 1) < 0;
                    bool spear3 = spTwoSeg && key.IndexOf("Skeleton_Spear_3", StringComparison.Ordinal) >= 0;
                    bool spear4 = spTwoSeg && key.IndexOf("Skeleton_Spear_4", StringComparison.Ordinal) >= 0;
                    // Other Spear tiers and deeper keys skip this block without returning and
                    // continue to the Hunter and later checks.
                    if (spear3 || spear4)
                    {
                        if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                        {
                            // "持续0.5秒" becomes "持续2秒" only inside the marker guard, so this edit
                            // happens only together with the append.
                            if (__result.IndexOf("持续0.5秒", StringComparison.Ordinal) >= 0)
                                __result = __result.Replace("持续0.5秒", "持续2秒");
                            // _3 shows +50% dash damage; _4 shows +100% plus the energy clause.
                            string dashDmg = spear3 ? "+50%" : "+100%";
                            string spLine = "[MOD] 疾驰距离 +50%、疾驰伤害 " + dashDmg
                                + (spear3 ? "" : "、能量获取 +200%")
                                + "；疾驰增伤持续 0.5 改为 2 秒";
                            __result += "\n<color=#FF4040>" + spLine + "</color>";
                        }
                        return;
                    }
                }
                // ---- weapon/Hunter* 亡灵猎手：蓄力可移动 + 暴击率溢出转换描述 ----
                if (key.StartsWith("weapon/Hunter", StringComparison.Ordinal))
                {
                    int huSlash = key.IndexOf('/', key.IndexOf('/') + 1);
                    bool huTwoSeg = huSlash > 0 && key.IndexOf('/', huSlash + 1) < 0;
                    // Deeper Hunter keys skip both the edit and the return and fall through. A
                    // two-segment key that already has a marker returns unchanged.
                    if (huTwoSeg && __result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                    {
                        bool hunter2 = key == "weapon/Hunter_2/desc";
                        bool hunter3 = key == "weapon/Hunter_3/desc";
                        string huLine;
                        if (hunter2 || hunter3)
                        {
                            // Only Hunter_2 and Hunter_3 drop the lines about distance-based crit
                            // via StripDistanceCritLines before appending.
                            __result = StripDistanceCritLines(__result);
                            huLine = "[MOD] 暴击率 +50%（常驻，取消远近加成）";
                            if (hunter3)
                                huLine += "；暴击率溢出每 1% 改为暴伤 +2%（上限 +50%）";
                            // The closing </color> is part of huLine in both cases, so the append
                            // below adds only the opening tag.
                            huLine += "；蓄力全程可移动</color>";
                        }
                        else
                        {
                            huLine = "[MOD] 蓄力全程可移动</color>";
                        }
                        __result += "\n<color=#FF4040>" + huLine;
                    }
                    // Returns only for two-segment Hunter keys; others continue to the Minotaurus
                    // and later checks.
                    if (huTwoSeg) return;
                }
                // ---- weapon/Minotaurus_3 牛头人描述 ----
                if (key == "weapon/Minotaurus_3/desc")
                {
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                    {
                        // Inside the guard, "在空中输入" becomes "在地面或空中输入" wherever it appears.
                        if (__result.IndexOf("在空中输入", StringComparison.Ordinal) >= 0)
                            __result = __result.Replace("在空中输入", "在地面或空中输入");
                        __result += "\n<color=#FF4040>[MOD] 大地粉碎地面也可放（气力仍需满 3 层）；之后 "
                            + "10 秒内眩晕 10% 改为 20%、物攻增幅 "
                            + "20"
                            + "%；地震蓄能一直保留，仅大地粉碎消耗</color>";
                    }
                    return;
                }
                // ---- weapon/HighWarlock 过载描述 ----
                if (key == "weapon/HighWarlock/desc" || key == "weapon/HighWarlock_2/desc")
                {
                    // The guard tests this branch's own marker phrase rather than bare [MOD].
                    if (__result.IndexOf("[MOD] 过载", StringComparison.Ordinal) < 0)
                        __result += "\n<color=#FF4040>[MOD] 过载：任意技能蓄力速度大幅提高并立即刷冷却，第二次同样大幅提高；两次用完进 "
                            + "40 秒固定冷却（图标显示倒计时）</color>";
                    return;
                }
                // ---- skill/AbyssMeteor_2 深渊陨星 2级描述 ----
                if (key == "skill/AbyssMeteor_2/desc")
                {
                    // Same idea as the HighWarlock branch: the marker phrase is specific to this
                    // line.
                    if (__result.IndexOf("[MOD] 小陨石", StringComparison.Ordinal) < 0)
                        __result += "\n<color=#FF4040>[MOD] 小陨石：只有「蓄力期间坠落的小型陨石」改为普攻伤害（吃普攻伤害加成，不再吃技能伤害加成）</color>";
                    return;
                }
                // ---- weapon/Fighter* 描述（取消 45 秒冷却）----
                if (key.Length > 16 && key.StartsWith("weapon/Fighter", StringComparison.Ordinal))
                {
                    // fiSlash is found the same way as in the Spear branch. Only two-segment
                    // Fighter keys without a marker are edited, but every Fighter key longer than
                    // 16 characters returns at the end of the block.
                    int fiSlash = key.IndexOf('/', key.IndexOf('/') + 1);
                    if (fiSlash > 0 && key.IndexOf('/', fiSlash + 1) < 0
                        && __result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                    {
                        // The 45-second cooldown note is replaced only in its Chinese form. Other
                        // languages keep it and rely on the appended line.
                        __result = __result.Replace("（冷却时间：45秒）", "（冷却已取消）");
                        __result += "\n<color=#FF4040>[MOD] 气力获取 x2"
                            + "；替换进场气力 +50"
                            + "；暴走结束气力清零；原 45 秒冷却取消，气力攒满即可再进暴走</color>";
                    }
                    return;
                }
                // ---- weapon/Spartan* 描述 ----
                if (key.Length > 18 && key.StartsWith("weapon/Spartan", StringComparison.Ordinal))
                {
                    // Searching from index 14, the length of "weapon/Spartan", finds the slash
                    // after the name and any tier suffix.
                    int skSlash = key.IndexOf('/', 14);
                    // A tail of exactly 5 characters from that slash means it is the slash of
                    // "/desc". For example, "weapon/Spartan_3/desc" has that slash at 16 and a
                    // length of 21.
                    if (skSlash > 0 && key.Length - skSlash == 5)
                    {
                        if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                        {
                            string skLine = "[MOD] 格挡期间可移动";
                            int skTier = 1;
                            int skHi = key.IndexOf("Spartan_", StringComparison.Ordinal);
                            // The tier is the digit right after "Spartan_". For
                            // "weapon/Spartan_3/desc", skHi is 7 and key[15] is '3', so skTier
                            // becomes 3; a key without "Spartan_" keeps tier 1.
                            if (skHi >= 0 && skHi + 8 < key.Length && key[skHi + 8] >= '1' && key[skHi + 8] <= '9')
                                skTier = key[skHi + 8] - '0';
                            // Tier 4 gives 100, tier 3 gives 70, tier 2 gives 50, and 1 or any
                            // other digit gives 30.
                            int skBuff = skTier == 4 ? 100 : skTier == 3 ? 70 : skTier == 2 ? 50 : 30;
                            skLine += "；格挡成功后 12 秒内移速/技能释放速度/物攻 +" + skBuff + "%";
                            __result += "\n<color=#FF4040>" + skLine + "</color>";
                        }
                        return;
                    }
                }
                // ---- weapon/ArchLich 描述 ----
                if (string.Equals(key, "weapon/ArchLich/desc", StringComparison.Ordinal))
                {
                    // ArchLich is matched exactly; the int 40 is concatenated into the text.
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                        __result += "\n<color=#FF4040>[MOD] 封印改为 " + 40 + " 秒固定冷却"
                            + "（不吃冷却加速），无需充能</color>";
                    return;
                }
                // ---- skill/BrutalBlow_4 野蛮反击描述 ----
                if (key.Equals("skill/BrutalBlow_4/desc", StringComparison.Ordinal))
                {
                    // Only BrutalBlow_4 is matched; other BrutalBlow tiers fall through.
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                        __result += "\n<color=#FF4040>[MOD] 完美格挡后进行反击时，改为体力不超过20%的敌人立即死亡（原版的冷却时间重置已移除）</color>";
                    return;
                }
                // ---- weapon/Gambler 赌徒描述 ----
                if (key == "weapon/Gambler/desc")
                {
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                    {
                        // The ints 20, 10, 100 and 10 are concatenated into one long sentence
                        // inside a single color tag.
                        string gamblerLine = "[MOD] 数值修正：大成功 20%／失败 10%（原文写反），筹码 7 秒且对普攻也生效；普攻出鬼牌，4 个技能各 " + 20 + "% 概率额外出 1 张（引爆眩晕）；持筹码技能释放速度 +100%，每减 1 枚移速 +100%（7 秒），换头不清零；能量条每枚筹码 +" + 10 + "（上限 " + 100 + "），能量满了后赌徒领域展开，使用技能/替换必定大成功（期间不增加能量，每次使用技能/替换掉 " + 10 + " 能量）";
                        __result += "\n<color=#FF4040>" + gamblerLine + "</color>";
                    }
                    return;
                }
                // ---- skill/Cleave_4 描述 ----
                if (key.Equals("skill/Cleave_4/desc", StringComparison.Ordinal))
                {
                    // 先剥掉残留的 [MOD] 行再追加
                    if (!string.IsNullOrEmpty(__result))
                    {
                        // Cleave_4 is the only branch with no skip. It cuts the text at the start
                        // of the first red [MOD] line, dropping that line and everything after it,
                        // then always appends, so the result ends with exactly one such line.
                        int cutAt = __result.IndexOf("\n<color=#FF4040>[MOD]", StringComparison.Ordinal);
                        if (cutAt >= 0)
                            __result = __result.Substring(0, cutAt);
                    }
                    __result += "\n<color=#FF4040>[MOD] 完美格挡后进行反击时，连挥两刀（打出两次技能效果）</color>";
                    return;
                }
                // ---- weapon/DavyJones 描述 ----
                if (key == "weapon/DavyJones/desc")
                {
                    // "装填1个特定的特殊炮弹" becomes "装填2个特定的特殊炮弹" on every call, independent of the marker
                    // guard.
                    if (__result.IndexOf("装填1个特定的特殊炮弹", StringComparison.Ordinal) >= 0)
                        __result = __result.Replace("装填1个特定的特殊炮弹", "装填2个特定的特殊炮弹");
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                        __result += "\n<color=#FF4040>[MOD] 技能装填 2 发特殊炮弹；疾驰中放技能也能正常装填</color>";
                    return;
                }
                // ---- skill/EndlessRush 继续突进描述 ----
                if (key.Length > 18 && key.StartsWith("skill/EndlessRush", StringComparison.Ordinal))
                {
                    // Every EndlessRush skill key longer than 18 characters gets the same line.
                    if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                        __result += "\n<color=#FF4040>[MOD] 继续突进!期间疾驰仍有无敌帧</color>";
                    return;
                }
                // ---- skill/JinguRush_3/4 描述 ----
                if (key.Length > 18 && key.StartsWith("skill/", StringComparison.Ordinal))
                {
                    // Only JinguRush_3 and _4 return here. Every other skill key longer than 18
                    // characters falls through to the Dominator test.
                    if (key.Equals("skill/JinguRush_3/desc", StringComparison.Ordinal) ||
                        key.Equals("skill/JinguRush_4/desc", StringComparison.Ordinal))
                    {
                        if (__result.IndexOf("[MOD]", StringComparison.Ordinal) < 0)
                            __result += "\n<color=#FF4040>[MOD] 释放期间无敌 + 霸体（不会被击退，含变身连击全程）</color>";
                        return;
                    }
                }

                // The last branch takes any remaining description key of at least 13 characters
                // that contains "Dominator" anywhere. Everything else returns unchanged.
                bool isSkillDesc = key.Length >= 13 && key.IndexOf("Dominator", StringComparison.Ordinal) >= 0;
                if (!isSkillDesc) return;
                if (__result.IndexOf("[MOD]", StringComparison.Ordinal) >= 0) return; // 防复加
                // n is fetched on each lookup, so the appended count is whatever
                // Dominator.ReviveStackOf returns at the moment the text is requested.
                int n = Dominator.ReviveStackOf(Dominator.LastPlayer);
                __result += "\n<color=#FF4040>[MOD] 变身+20%暴击率 / 技能命中附加流血 / 每次复活伤害x1.2(乘算叠加,当前" + n + "层)</color>";
            }
            catch (Exception caught) { D.Err("GetLocalizedString 异常：\n" + caught); }
        }

        // Set after the first Melanophobia log line so that log is written only once.
        static bool _melanoDescLogged;
        // Set after the first Imp log line, with the same once-only purpose.
        static bool _impDescLogged;
        // Counts Genie description passes, whether or not text was appended; logging stops once it
        // reaches 6.
        static int _genieDescLog;

        /// <summary>key 恰好含两个 '/'（如 "weapon/X/desc"）时返回 true。</summary>
        static bool IsTwoSegmentKey(string key)
        {
            // Finds the first '/', then a second after it, then requires none after that.
            // "weapon/X/desc" gives true; "weapon/X" and "weapon/X/active/desc" give false. The
            // key must be non-null.
            int first = key.IndexOf('/');
            if (first < 0) return false;
            int second = key.IndexOf('/', first + 1);
            if (second < 0) return false;
            return key.IndexOf('/', second + 1) < 0;
        }

        /// <summary>去掉含「暴击率增加」或「暴击伤害增加」的行。</summary>
        private static string StripDistanceCritLines(string s)
        {
            // A null or empty input is returned as it is.
            if (string.IsNullOrEmpty(s)) return s;
            // When neither phrase appears, the input string is returned unchanged, with no split
            // or rebuild.
            if (s.IndexOf("暴击率增加", StringComparison.Ordinal) < 0
                && s.IndexOf("暴击伤害增加", StringComparison.Ordinal) < 0) return s;
            // Splits on '\n' only, so any '\r' stays at the end of its line.
            var lines = s.Split('\n');
            var rebuilt = new System.Text.StringBuilder(s.Length);
            for (int li = 0; li < lines.Length; li++)
            {
                string ln = lines[li];
                if (ln.IndexOf("暴击率增加", StringComparison.Ordinal) >= 0
                    || ln.IndexOf("暴击伤害增加", StringComparison.Ordinal) >= 0) continue;
                // A separator is written before each kept line except the first one written, so
                // "A\n暴击率增加10%\nB" becomes "A\nB" with no doubled newline.
                if (rebuilt.Length > 0) rebuilt.Append('\n');
                rebuilt.Append(ln);
            }
            return rebuilt.ToString();
        }

        /// <summary>修正 SoulLooting 描述：5% 改为 1%，
        /// 被击时「增幅值减半」改为「层数 -1」。</summary>
        static string FixSoulLootingDesc(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // "5 %" and "5%" are replaced everywhere in the text, the spaced form first.
            s = s.Replace("5 %", "1 %");
            s = s.Replace("5%", "1%");
            // Each row of SoulLootingFixes then swaps one language's on-hit phrase. GetLength(0)
            // is the row count, which is 11 here.
            for (int i = 0; i < SoulLootingFixes.GetLength(0); i++)
                s = s.Replace(SoulLootingFixes[i, 0], SoulLootingFixes[i, 1]);
            return s;
        }

        // Pairs of {text to find, replacement}, one row per language, applied in order by
        // FixSoulLootingDesc. A phrase that is not in the text leaves the text unchanged.
        private static readonly string[,] SoulLootingFixes = {
            { "，被击时当前增幅值将减半", "，被击时增幅层数 -1" },
            { "，遭受攻擊時，目前增幅值的一半會消失", "，遭受攻擊時，增幅層數 -1" },
            { " and 1/2 of total charges are lost when hit", " and 1 charge is lost when hit" },
            { "、攻撃を受けると現在の増幅値の半分がなくなります", "、攻撃を受けると増幅値が1減少します" },
            { " /  피격 시 현재 증가치의 절반이 사라집니다", " /  피격 시 증가 수치가 1 감소합니다" },
            { " und 1/2 der Gesamtladungen gehen verloren, wenn man getroffen wird", " und 1 Ladung geht verloren, wenn man getroffen wird" },
            { ". Al recibir un impacto pierden la mitad de las cargas", ". Al recibir un impacto se pierde 1 carga" },
            { " e perde 1/2 das cargas totais quando é atingido", " e perde 1 carga ao ser atingido" },
            { ", при получении удара теряется 1/2 от общего количества зарядов", ", при получении удара теряется 1 заряд" },
            { " i do 1/2 sumy ładunków utraconych przy trafieniu", " i 1 ładunek jest tracony przy trafieniu" },
            { " et la moitié des charges sont perdues quand le personnage est touché", " et 1 charge est perdue quand le personnage est touché" },
        };
    }
}
