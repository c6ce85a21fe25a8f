/*
 * Matches each equipped item to a fixed table of gear rules, then rewrites the matched item's
 * stats and its reflected ability, operation, trigger and item fields. Matching tries the prefab
 * name first and the display name second, and the answer is cached per Item instance.
 * ApplyFieldOverrides runs from the EquipAt prefix, before the item is placed. It performs the
 * field writes, then calls the Init of each module the rule flags. OnEquipped runs from the
 * postfix: it registers the rule with GearBuffLedger and refreshes the held-gear switches.
 * SlowTick is the periodic pass: it rebuilds an inventory snapshot, refreshes the same switches
 * and runs each module's tick, with every task guarded on its own.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;          // 性能水位线：测 SlowTick 每模块耗时（仅 Perf.On/Diag 时用）
using System.Reflection;
using System.Text;                 // StringBuilder：[DIAG] 拼装
using System.Linq;
using BepInEx;
using BepInEx.Configuration;       // GearMod.Enabled 配置开关
using HarmonyLib;
using UnityEngine;
using Characters;
using Characters.Abilities;
using Characters.Operations;
using Characters.Player;
using Characters.Gear;
using Characters.Gear.Items;
using static Characters.Stat;

namespace ZalmeZo
{
    // ============================================================
    //  装备增幅模块
    //  做法：按规则表匹配装备，挂 [MOD] 词条 buff 数值，
    //        并通过反射改写装备能力/操作/触发器的字段。
    // ============================================================
    internal static class GearMod
    {
        /// <summary>
        /// Master switch read by the EquipAt, OnDropped, AttachAbility.Run and PoolObject.Spawn
        /// patches. An unbound entry (null) counts as off there, so none of those patches does any
        /// work until the entry exists and is true.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;   // 装备词条增幅开关（关掉即停用本模块）
        /// <summary>
        /// When true, turns on extra output across the module: one [GEARIN] line and one container
        /// dump per prefab name, PrintDiag on each equip, [WALK] tracing, per-task timing in
        /// TickGuard and the [DMGD] line for player damage. Every place that reads it treats a null
        /// entry as false.
        /// </summary>
        internal static ConfigEntry<bool> Diag;      // 装备词条探查模式开关（DiagMode）

        // 每个命中的 [MOD] 装备对应一条规则。
        // 数值 buff 靠 MakeBuff；字段改写靠各类 FieldOverrides；其余由对应模块开关处理。
        private static readonly List<GearRule> Rules = new List<GearRule>
        {
            new GearRule
            {
                // Names are compared case-insensitively with the prefab name and also key the
                // tooltip lookup; Names[0] tags every output line for the rule. DisplayNames are
                // the fallback match and are compared exactly. Each entry fills only the hooks it
                // needs: MakeBuff, the override maps, keyword swap pairs and module flags. If two
                // rules shared a name, Match would take the first rule in this list and the
                // tooltip table the last. The DescFunc texts fall back to defaults when a config
                // entry is null; e.g. per-stack 0.2 with 6 stacks gives 0.2 × 100 × 6 = 120%.
                Names = new[] { "approachingdeath" },
                DisplayNames = new[] { "即将到来的死亡" },
                ModDesc = "[MOD] 物理/魔法攻击力 +50%；毒杀刻印挂毒半径 2 倍（1.5 改为 3.0），毒雾特效同步放大",
                MakeBuff = () => new Values(new[]
                {
                    new Value(Category.PercentPoint, Kind.PhysicalAttackDamage, 0.50),
                    new Value(Category.PercentPoint, Kind.MagicAttackDamage,    0.50),
                }),
            },
            new GearRule
            {
                Names = new[] { "chimerasfang" },
                DisplayNames = new[] { "奇美拉毒牙", "奇美拉的毒牙" },
                ModDesc = "[MOD] 每持有 1 个毒杀刻印，处决线 +5%（普通怪 20% 起 / Boss 10% 起），最多 +20%",
            },
            new GearRule
            {
                Names = new[] { "crownofthorns" },
                DisplayNames = new[] { "冕旒冠" },
                ModDesc = "[MOD] 暴击率 +10%",
                MakeBuff = () => new Values(new[]
                {
                    new Value(Category.PercentPoint, Kind.CriticalChance, 0.10),
                }),
            },
            new GearRule
            {
                Names = new[] { "crownofthorns_2" },
                DisplayNames = new[] { "血色冕旒冠" },
                ModDesc = "[MOD] 暴击率 +20%",
                MakeBuff = () => new Values(new[]
                {
                    new Value(Category.PercentPoint, Kind.CriticalChance, 0.20),
                }),
            },
            new GearRule
            {
                Names = new[] { "gunpowdersword" },
                DisplayNames = new[] { "火药剑" },
                ModDesc = "[MOD] 暴击率 +10%；乱斗刻印 改为 不幸刻印",
                MakeBuff = () => new Values(new[]
                {
                    new Value(Category.PercentPoint, Kind.CriticalChance, 0.10),
                }),
                KeywordSwapFrom = 0x16,  // 乱斗刻印 (Inscription.Key 22)
                KeywordSwapTo   = 0x13,  // 不幸刻印 (Inscription.Key 19)
            },
            new GearRule
            {
                Names = new[] { "infinitybone" },
                DisplayNames = new[] { "无限骨头" },
                ModDesc = "[MOD] 技能重置冷却概率 40% 改为 50%",
                FieldOverrides = new Dictionary<string, object> { { "_possibility", 50 } },
            },
            new GearRule
            {
                Names = new[] { "dawnofthefrostmoon" },
                DisplayNames = new[] { "严寒月光的黎明" },
                ModDesc = "[MOD] 魔导工具刻印 +1；每持有 1 个魔导工具刻印道具，魔法攻击力 +20%（最多 +120%）；冷却 50s 改为 30s",
                DescFunc = () => string.Format(
                    "[MOD] 魔导工具刻印 +1；每持有 1 个魔导工具刻印道具，魔法攻击力 +{0:0}%（最多 +{1:0}%）；冷却 50s 改为 30s",
                    (InscriptionMod.PerStack != null ? InscriptionMod.PerStack.Value : 0.2) * 100.0,
                    (InscriptionMod.PerStack != null ? InscriptionMod.PerStack.Value : 0.2) * 100.0 * (InscriptionMod.MaxStacks != null ? InscriptionMod.MaxStacks.Value : 6)),
                AbilityFieldOverrides = new Dictionary<string, object> { { "*._cooldownTime", 30f } },
                InscriptionMod = true,
                InscriptionKey = Characters.Gear.Synergy.Inscriptions.Inscription.Key.MagicTool,
                InscriptionName = "魔导工具",
                InscriptionStatKind = Kind.MagicAttackDamage,
            },
            new GearRule
            {
                Names = new[] { "dawnofthecrimsonsun" },
                DisplayNames = new[] { "深红太阳的黎明" },
                ModDesc = "[MOD] 武具刻印 +1；每持有 1 个武具刻印道具，物理攻击力 +20%（最多 +120%）；冷却 50s 改为 30s",
                DescFunc = () => string.Format(
                    "[MOD] 武具刻印 +1；每持有 1 个武具刻印道具，物理攻击力 +{0:0}%（最多 +{1:0}%）；冷却 50s 改为 30s",
                    (InscriptionMod.PerStack != null ? InscriptionMod.PerStack.Value : 0.2) * 100.0,
                    (InscriptionMod.PerStack != null ? InscriptionMod.PerStack.Value : 0.2) * 100.0 * (InscriptionMod.MaxStacks != null ? InscriptionMod.MaxStacks.Value : 6)),
                AbilityFieldOverrides = new Dictionary<string, object> { { "*._cooldownTime", 30f } },
                InscriptionMod = true,
                InscriptionKey = Characters.Gear.Synergy.Inscriptions.Inscription.Key.WeaponCore,
                InscriptionName = "武具",
                InscriptionStatKind = Kind.PhysicalAttackDamage,
            },
            new GearRule
            {
                Names = new[] { "brightdawn" },
                DisplayNames = new[] { "灿烂黎明" },
                ModDesc = "[MOD] 冷却 50s 改为 30s",
                AbilityFieldOverrides = new Dictionary<string, object> { { "*._cooldownTime", 30f } },
            },
            new GearRule
            {
                Names = new[] { "voodoodoll" },
                DisplayNames = new[] { "伏都玩偶" },
                ModDesc = "[MOD] 刻印 魔导工具 改为 宝物；金币获取量 +30%",
                ItemFieldOverrides = new Dictionary<string, object> { { "keyword1", 0x20 } },  // keyword1 改 0x20(32)=宝物(Treasure)
                GoldBonus = 0.3,
            },
            new GearRule
            {
                Names = new[] { "voodoodoll_2" },
                DisplayNames = new[] { "撕破的伏都玩偶" },
                ModDesc = "[MOD] 刻印 魔导工具 改为 宝物；删除魔攻+60%；金币获取量 +60%",
                ItemFieldOverrides = new Dictionary<string, object> { { "keyword1", 0x20 } },  // keyword1 同样改 0x20(32)=宝物(Treasure)
                ClearStat  = true,   // 清空自带 魔攻+60% stat
                GoldBonus  = 0.6,    // 金币 +60%
            },
            new GearRule
            {
                Names = new[] { "archbishopsbible" },
                DisplayNames = new[] { "大主教的圣书" },
                ModDesc = "[MOD] 天罚冷却缩短；天罚伤害提升；天罚命中延缓敌人时间",
                DescFunc = () => string.Format(
                    "[MOD] 天罚冷却 30秒 改为 {0:0.#}秒；天罚伤害 x{1:0.##}；天罚命中使敌人时间延缓{2:0}%，持续{3:0.#}秒",
                    BibleMod.Cooldown != null ? BibleMod.Cooldown.Value : 20.0,
                    BibleMod.DamageMult != null ? BibleMod.DamageMult.Value : 2.0,
                    (1.0 - (double)(BibleMod.SlowMult != null ? BibleMod.SlowMult.Value : 0.7f)) * 100.0,
                    BibleMod.SlowSeconds != null ? BibleMod.SlowSeconds.Value : 5f),
                BibleMod = true,
            },
            new GearRule
            {
                Names = new[] { "boneofmana", "boneofmana_2" },
                DisplayNames = new[] { "魔法骨头" },
                ModDesc = "[MOD] 风暴伤害 x1.5",
                DescFunc = () => "[MOD] 风暴伤害 x" + (ManaProbe.StormMult != null ? ManaProbe.StormMult.Value : 1.5).ToString("0.##"),
                ManaProbe = true,
            },
            new GearRule
            {
                Names = new[] { "VeiledMask" },
                DisplayNames = new[] { "掩饰的面具" },
                ModDesc = "[MOD] 删除原暴击率-20%/暴击伤害+70%；暴击率按比例转化为暴击伤害",
                DescFunc = () => string.Format(
                    "[MOD] 删除原暴击率-20%/暴击伤害+70%；暴击率每 1% 转化为暴击伤害 +{0:0.##}%（多件可叠加）",
                    MaskMod.Ratio != null ? MaskMod.Ratio.Value : 1.0),
                MaskMod = true,
                ClearStat = true,
            },
            new GearRule
            {
                Names = new[] { "UnbreakablePride" },
                DisplayNames = new[] { "不屈意志" },
                ModDesc = "[MOD] 火焰攻击 3 次即触发火柱（原版 5 次）；大火柱伤害 100% 赋予火伤，小火柱 50% 概率赋予火伤",
                DescFunc = () => string.Format(
                    "[MOD] 火焰攻击 {0} 次即触发火柱（原版 5 次）；大火柱伤害 100% 赋予火伤，小火柱（每次点燃）{1}% 概率赋予火伤",
                    PrideMod.MaxStack != null ? PrideMod.MaxStack.Value : 3,
                    PrideMod.SmallBurnChance != null ? PrideMod.SmallBurnChance.Value : 50),
                PrideMod = true,
            },
            new GearRule
            {
                Names = new[] { "RavenLordsFeather" },
                DisplayNames = new[] { "暗鸦君主的羽毛" },
                ModDesc = "[MOD] 每 3 次替换头骨：漩涡范围扩大、伤害翻倍",
                DescFunc = () =>
                {
                    // The defaults apply when RavenStorm's config entries are null, so the tooltip
                    // still has numbers to show.
                    int every = RavenStorm.Every != null ? RavenStorm.Every.Value : 3;
                    // An interval of 1 or less gets the "off" text because the PoolObject.Spawn
                    // patch changes vortices only when Every is greater than 1.
                    if (every <= 1) return "[MOD] 巨型漩涡强化已关闭（原版表现）";
                    double size = RavenStorm.SizeMult != null ? RavenStorm.SizeMult.Value : 2.0;
                    double dmg  = RavenStorm.DamageMult != null ? RavenStorm.DamageMult.Value : 2.0;
                    // With the defaults (every = 3, size = 2.0, dmg = 2.0), the text names every 3
                    // swaps with ×2 range and ×2 damage. The "0.##" format drops trailing zeros,
                    // so 1.5 prints as 1.5 and 2.0 as 2.
                    return "[MOD] 每 " + every + " 次替换头骨：漩涡范围 x" + size.ToString("0.##") + "、伤害 x" + dmg.ToString("0.##");
                },
                RavenProbe = true,
            },
            new GearRule
            {
                Names = new[] { "OldSpellBookCover" },
                DisplayNames = new[] { "禁书" },
                ModDesc = "[MOD] 转化为恶魔集所需层数 500 改为 300",
                AbilityFieldOverrides = new Dictionary<string, object> { { "OldSpellBookCover._stackForUpgrade", 300f } },
            },
            new GearRule
            {
                Names = new[] { "BattlefieldCup" },
                DisplayNames = new[] { "祝捷酒杯" },
                ModDesc = "[MOD] 神秘刻印 改为 处刑刻印；劈斩不需普攻命中即可触发",
                KeywordSwapFrom = 0x24,  // 神秘刻印 (Inscription.Key 36)
                KeywordSwapTo   = 0x0A,  // 处刑刻印 (Inscription.Key 10)
            },
            new GearRule
            {
                Names = new[] { "BattlefieldCup_2" },
                DisplayNames = new[] { "恒温酒樽" },
                ModDesc = "[MOD] 神秘刻印 改为 处刑刻印；劈斩不需普攻命中即可触发",
                KeywordSwapFrom = 0x24,
                KeywordSwapTo   = 0x0A,
            },
            new GearRule
            {
                Names = new[] { "MiracleGrail" },
                DisplayNames = new[] { "奇迹之杯" },
                ModDesc = "[MOD] 施加创伤时额外再施加一次",
            },
            new GearRule
            {
                Names = new[] { "WorldTreeSeed" },
                DisplayNames = new[] { "世界树之种" },
                ModDesc = "[MOD] 冷却 60s 改为 20s",
                AbilityFieldOverrides = new Dictionary<string, object> { { "OperationByTrigger._cooldownTime", 20f } },
            },
            new GearRule
            {
                Names = new[] { "HorribleBladeShards" },
                DisplayNames = new[] { "恐怖的刀刃碎片" },
                ModDesc = "[MOD] 持续时间 4s 改为 5s；攻击有 10% 概率附加创伤",
                AbilityFieldOverrides = new Dictionary<string, object> { { "OperationByTrigger._duration#nz", 5f } },
            },
            new GearRule
            {
                Names = new[] { "HorribleBladeShards_2" },
                DisplayNames = new[] { "盛开的刀刃碎片" },
                ModDesc = "[MOD] 持续时间 4s 改为 10s；创伤概率 10% 改为 20%",
                AbilityFieldOverrides = new Dictionary<string, object> { { "OperationByTrigger._duration#nz", 10f } },
            },
            new GearRule
            {
                Names = new[] { "StigmaLeg" },
                DisplayNames = new[] { "烙印假肢" },
                ModDesc = "[MOD] 附加伤害 2 倍（8~12 改为 16~24）",
                AbilityFieldOverrides = new Dictionary<string, object>
                {
                    { "StigmaLeg._debuff._additionalHitDamage._value",    16f },
                    { "StigmaLeg._debuff._additionalHitDamage._maxValue", 24f },
                },
            },
            new GearRule
            {
                Names = new[] { "EvilSwordoftheEnd", "SwordoftheEnd" },
                DisplayNames = new[] { "终结魔剑" },
                ModDesc = "[MOD] 魔法攻击力 +50%；神秘刻印 改为 神速刻印",
                MakeBuff = () => new Values(new[] { new Value(Category.PercentPoint, Kind.MagicAttackDamage, 0.50) }),
                KeywordSwapFrom = 0x24,  // 神秘刻印 (36)
                KeywordSwapTo   = 0x18,  // 神速刻印 (24)
            },
            new GearRule
            {
                Names = new[] { "Doomsday" },
                DisplayNames = new[] { "审判之日" },
                ModDesc = "[MOD] 物攻/魔攻 +50%；天启冷却 44 改为 22s；伤害转化 50%；取消累计伤害上限；累计时物理与魔法伤害都计入",
                MakeBuff = () => new Values(new[]
                {
                    new Value(Category.PercentPoint, Kind.PhysicalAttackDamage, 0.50),
                    new Value(Category.PercentPoint, Kind.MagicAttackDamage,    0.50),
                }),
                // 天启冷却：字段路径 OperationByTrigger._cooldownTime（→ 22）
                AbilityFieldOverrides = new Dictionary<string, object>
                {
                    { "OperationByTrigger._cooldownTime", 22f },
                    { "Doomsday._damageConversionRatio",  0.5 },
                    { "Doomsday._maxBaseDamage",          1e18 },
                },
            },
            new GearRule
            {
                Names = new[] { "TheChosenThiefsTwinSwords" },
                DisplayNames = new[] { "天选盗贼的双剑" },
                ModDesc = "[MOD] 首击后 10s 内：敌人动作速度 0.3 倍（多把按原版相乘，两把 0.09 倍）；不再提供普攻/技能攻速加成；炸弹持续 10s，按期间受到伤害的 50% 造成真实伤害，取消累计上限；敌人被减速的这 10s 内，该敌人受到的所有伤害必定暴击（与减速同时开始，不随命中刷新）；不再限定满血首击；追击刻印 改为 乱斗刻印",
                AbilityFieldOverrides = new Dictionary<string, object>
                {
                    // 炸弹：50% 伤害 + 取消上限
                    { "HitBomb._hitDamageMultiplier", 0.5f },
                    { "HitBomb._maxDamage",            1e18f },
                    // 炸弹持续时间：10 秒
                    { "HitBomb._duration", 10f },
                    { "StatBonus._duration", 10f },
                    { "ModifyTimeScale._duration", 10f },
                    // 攻速加成清空
                    { "StatBonus._stat", (Func<Values>)(() => new Values(Array.Empty<Value>())) },
                },
                KeywordSwapFrom = 0x11,  // 追击刻印 (Inscription.Key 17)
                KeywordSwapTo   = 0x16,  // 乱斗刻印 (Inscription.Key 22)
            },
            new GearRule
            {
                Names = new[] { "TheChosenHerosCirclet" },
                DisplayNames = new[] { "天选勇士的发箍" },
                ModDesc = "[MOD] 受到伤害即触发不屈（原 HP≤15% 阈值已关闭）；持续 10s；冷却 60s；老古董刻印 改为 复仇刻印",
                AbilityFieldOverrides = new Dictionary<string, object>
                {
                    { "ChosenHerosCirclet._triggerHealthPercent", 0f },         // 阈值降到 0：任何伤害都触发（原 0.15）
                    { "ChosenHerosCirclet._fortitudeTime", 10f },               // 持续 10 秒
                    { "ChosenHerosCirclet._fortitudeCooldownTime", 60f },       // 冷却 60 秒
                },
                KeywordSwapFrom = 0x01,  // 老古董刻印 (Inscription.Key 1)
                KeywordSwapTo   = 0x19,  // 复仇刻印 (Inscription.Key 25)
            },
            new GearRule
            {
                Names = new[] { "TheChosenWarriorsArmor" },
                DisplayNames = new[] { "天选战士的护甲" },
                ModDesc = "[MOD] 护盾上限 100 改为 200；有护盾时普攻命中，每件独立 20% 概率令敌人眩晕；老古董刻印 改为 眩晕症刻印",
                AbilityFieldOverrides = new Dictionary<string, object>
                {
                    { "ChosenWarriorsArmor._maxAmount", 200f },
                },
                WarriorsArmorMod = true,
                KeywordSwapFrom = 0x01,  // 老古董刻印 (Inscription.Key 1)
                KeywordSwapTo   = 0x21,  // 眩晕症刻印 (Inscription.Key 33)
            },
            new GearRule
            {
                Names = new[] { "BoneOfSpeed" },
                DisplayNames = new[] { "神速骨头" },
                ModDesc = "[MOD] 基础伤害 1.5 倍",
                BoneOfSpeedMod = true,
            },
            new GearRule
            {
                Names = new[] { "MultidimensionalPrism" },
                DisplayNames = new[] { "多于元三棱镜" },
                ModDesc = "[MOD] 冷却取消；爆炸额外掉落 1 个小齿轮，30% 概率额外掉落 1 个大齿轮",
                FieldOverrides = new Dictionary<string, object> { { "_cooldownTime", 0f } },
                PrismMod = true,
            },
            new GearRule
            {
                Names = new[] { "ManeOfBeastKing" },
                DisplayNames = new[] { "兽王鬃毛" },
                ModDesc = "[MOD] 兽王印记受 3 次攻击才消失（原版 1 次）",
            },
            new GearRule
            {
                Names = new[] { "GoldenManeRapier" },
                DisplayNames = new[] { "金鬓双刃剑" },
                ModDesc = "[MOD] 金色刀痕伤害 1.5 倍；每次触发发动两次斩击；战利品刻印 改为 决斗刻印",
                KeywordSwapFrom = 0x15,  // 战利品刻印 (Inscription.Key 21)
                KeywordSwapTo   = 0x07,  // 决斗刻印 (Inscription.Key 7)
            },
            new GearRule
            {
                Names = new[] { "DarkClouds" },
                DisplayNames = new[] { "风暴云团" },
                ModDesc = "[MOD] 终极充能持续时间 7 改为 10 秒；充能不再每秒自然流失；神秘刻印 改为 智慧刻印；魔工学刻印 改为 乱斗刻印",
                FieldOverrides = new Dictionary<string, object>
                {
                    { "_ultimateTime",       10 },    // 终极充能时长：7s -> 10s
                    { "_dischargePerSecond", 0.0 },   // 充能不再每秒自然掉
                },
                KeywordSwapFrom  = 0x24, // 神秘刻印 (Inscription.Key 36)
                KeywordSwapTo    = 0x1C, // 智慧刻印 (Inscription.Key 28)
                KeywordSwapFrom2 = 0x0C, // 魔工学刻印 (Inscription.Key 12)
                KeywordSwapTo2   = 0x16, // 乱斗刻印    (Inscription.Key 22)
            },
            new GearRule
            {
                Names = new[] { "SylphidsWing" },
                DisplayNames = new[] { "希尔菲德之翼" },
                // 发动风刃所需疾驰 10 -> 6；风刃伤害按较高攻击力；空中时 +50%
                ModDesc = "[MOD] 发动风刃所需疾驰 10 改为 6 次；风刃伤害按物理/魔法攻击力较高者计算；在空中时物理/魔法攻击力 +50%（每件叠加）",
                AbilityFieldOverrides = new Dictionary<string, object>
                {
                    { "SylphidsWing._cycle", 6 },   // 触发所需疾驰次数 10 -> 6（int）
                },
                SylphidsWingMod = true,             // 开关：风刃选较高攻击力 + 空中 +50%
            },
            new GearRule
            {
                Names = new[] { "CoinOfExtinction" },
                DisplayNames = new[] { "灭绝硬币" },
                ModDesc = "[MOD] A 态：对敌人造成的伤害 1.4 倍，多件相乘（2 件 1.96 倍；普攻/技能/道具/持续伤害全部生效）；B 态：技能冷却速度 +130%；每使用一次技能交替",
                CoinOfExtinctionMod = true,
            },
            new GearRule
            {
                Names = new[] { "DespairAndPain" },
                DisplayNames = new[] { "绝望痛苦" },
                ModDesc = "[MOD] 物攻/魔攻 +40%，攻速 +20%，移速 +30%；普攻/跳跃攻击/技能/疾驰 均叠层（打空也算），普攻命中敌人时该敌人时间流速 -2%/层（最多 20 层 -40%，多件不叠加）",
                DespairAndPainMod = true,
            },
            new GearRule
            {
                Names = new[] { "HextechCirculator" },
                DisplayNames = new[] { "魔工学循环装置" },
                ModDesc = "[MOD] 使用技能时另一技能冷却缩减 2 秒 改为 3 秒",
                AbilityFieldOverrides = new Dictionary<string, object>
                {
                    { "ReduceCooldownAnotherSkill._amount", 3f },   // 2 -> 3 秒
                },
            },
            new GearRule
            {
                Names = new[] { "DecadenceSword" },
                DisplayNames = new[] { "腐败之剑", "预兆·腐败之剑", "预兆.腐败之剑", "颓废之剑", "衰败之剑" },
                ModDesc = "[MOD] 腐化区域扩大 50%；冷却 20 秒 改为 15 秒；站在腐化区域内暴击伤害每件 +30%（多件叠加）",
                // 冷却 20 -> 15 秒（字段路径 OperationByTrigger._cooldownTime）
                AbilityFieldOverrides = new Dictionary<string, object>
                {
                    { "OperationByTrigger._cooldownTime", 15f },
                },
                // 区域缩放 ×1.5
                OperationFieldOverrides = new Dictionary<string, object>
                {
                    { "SummonOperationRunner._scale._value", 1.5f },
                },
                DecadenceSwordMod = true,   // 开关：站区内暴击伤害 PercentPoint 挂/撤 stat（多件叠加）
            },
            new GearRule
            {
                Names = new[] { "RevelationOfTheRedStar" },
                DisplayNames = new[] { "红星的启示", "预兆·红星的启示", "预兆.红星的启示" },
                ModDesc = "[MOD] 冷却时间 10 秒 改为 5 秒",
                AbilityFieldOverrides = new Dictionary<string, object>
                {
                    { "OperationByTrigger._cooldownTime", 5f },
                },
            },
            new GearRule
            {
                Names = new[] { "Aftershocks" },
                DisplayNames = new[] { "余震", "乱斗·余震", "眩晕症·余震" },
                ModDesc = "[MOD] 取消 1 秒触发冷却",
                TriggerFieldOverrides = new Dictionary<string, object>
                {
                    { "*._cooldownTime", 0f },
                },
            },
            new GearRule
            {
                Names = new[] { "UnknownDarkness" },
                DisplayNames = new[] { "未知黑暗", "预兆·未知黑暗", "预兆.未知黑暗" },
                ModDesc = "[MOD] 叠层上限取消；每次复活或重组 +1 层（每层物攻/魔攻 +100%，装备基础 +250% 不变）",
                AbilityFieldOverrides = new Dictionary<string, object>
                {
                    { "StackableStatBonus._maxStack", 999 },
                },
            },
            new GearRule
            {
                Names = new[] { "SoulKiller" },
                DisplayNames = new[] { "斩魂者", "预兆·斩魂者", "预兆.斩魂者", "预兆：斩魂者" },
                ModDesc = "[MOD] 挥击伤害 2 倍（8~12 改为 16~24）",
            },
            new GearRule
            {
                Names = new[] { "GlacierBreaker" },
                DisplayNames = new[] { "冰河破坏者" },
                ModDesc = "[MOD] 额外魔法伤害每持有 1 件「绝对零度」刻印 +50%（最多 +200%）；普通攻击命中时每件 10% 概率结冰（多件叠加，2 件 19%）",
                AbilityFieldOverrides = new Dictionary<string, object>
                {
                    { "ModifyDamageOnStatus._damagePercent", 1.3f },
                },
                GlacierBreakerMod = true,
            },
            new GearRule
            {
                Names = new[] { "FrostGiantsLeather" },
                DisplayNames = new[] { "冰霜巨人皮" },
                ModDesc = "[MOD] 保护持续 5 改为 10 秒、冷却 30 改为 10 秒；保护期间冻结敌人获得 10 秒护盾，单次护盾 10 改为 20、累计上限 20 改为 40",
                AbilityFieldOverrides = new Dictionary<string, object>
                {
                    { "FrostGiantsLeather._buffTime", 10f },
                    { "FrostGiantsLeather._cooldownTime", 10f },
                    { "FrostGiantsLeather._shieldTime", 10f },
                    { "FrostGiantsLeather._shieldAmount", 20f },
                    { "FrostGiantsLeather._maxShieldAmount", 40 },
                },
            },
            new GearRule
            {
                Names = new[] { "ChestOfFlames" },
                DisplayNames = new[] { "火焰之柜" },
                ModDesc = "[MOD] 对处于火伤状态的敌人造成的伤害 +10%",
                ChestOfFlamesMod = true,
            },
            new GearRule
            {
                Names = new[] { "cursedliveembers" },
                DisplayNames = new[] { "被诅咒的残火" },
                ModDesc = "[MOD] 扩散无冷却；每持有 1 个「放火」刻印，扩散魔法伤害 +50%（最多 +200%）；技能命中时每件 10% 概率点燃（多件叠加，2 件 19%）",
                AbilityFieldOverrides = new Dictionary<string, object>
                {
                    { "OperationByTrigger._cooldownTime", 0f },     // 扩散无冷却
                },
                CursedLiveEmbersMod = true,
            },
            new GearRule
            {
                Names = new[] { "LughLightSpirit" },
                DisplayNames = new[] { "光之精灵露" },
                ModDesc = "[MOD] 持有期间所有精灵出手更快（间隔减半，多件不叠加；含瓶中湖/星光之瓶的精灵与迪塞尔）",
                LughLightSpiritMod = true,
            },
            new GearRule
            {
                Names = new[] { "Desair" },
                DisplayNames = new[] { "预兆：迪塞尔" },
                ModDesc = "[MOD] 持有期间所有精灵造成的伤害合计 +100%（2 倍，已含原版 +35%；多件不叠加）",
                DesairSpiritPowerMod = true,
            },
            new GearRule
            {
                Names = new[] { "ArchitectsBreastplate" },
                DisplayNames = new[] { "建筑师的胸甲" },
                ModDesc = "[MOD] 使用技能获得的 10 护盾取消 1 秒限制（持续到被打破，未破时再用技能不再获得）；被命中后 5 秒内 物理攻击力 +90%",
                AbilityFieldOverrides = new Dictionary<string, object>
                {
                    { "Shield._duration", float.PositiveInfinity },                      // 护盾 1 秒限制取消（持续到被打破）
                    { "OperationByTrigger._duration", float.PositiveInfinity },
                    { "StatBonus._stat", (Func<Values>)(() => new Values(Array.Empty<Value>())) },
                    { "StatBonus._duration", 5f },                                        // 被命中后 5 秒
                },
                ArchitectMod = true,
            },
        };

        // 查表缓存：装备实例 -> 匹配到的规则
        private static readonly Dictionary<Item, GearRule> _matchCache = new Dictionary<Item, GearRule>();
        /// <summary>
        /// Built lazily on the first DescribeByKey call and never rebuilt. It maps every entry of
        /// every rule's Names to that rule, ignoring case; a name listed in two rules would map to
        /// the later one.
        /// </summary>
        private static Dictionary<string, GearRule> _byName;

        /// <summary>
        /// Reflected Item._abilityAttacher. It is resolved once, by EnsureAttacherFields or by
        /// PrintDiag, and reused for every item because it belongs to the Item type rather than to
        /// an instance.
        /// </summary>
        internal static FieldInfo _attacherField;
        /// <summary>
        /// The _components field found on the attacher's type or on the first base type that
        /// declares it. Walk falls back to this field when an object's own type chain has no
        /// _components.
        /// </summary>
        internal static FieldInfo _attacherComponents;
        /// <summary>
        /// Holds the declared attacher field type after EnsureAttacherFields; ApplyFieldOverrides
        /// replaces it with the runtime attacher type before each walk.
        /// </summary>
        private static System.Type _subcomponentsType;

        internal static int RuleCount => Rules.Count;

        // 每秒低频巡检（~1Hz）：依次跑各模块的 Tick，并清理 _matchCache 中已销毁的装备。
        // 每个任务经 TickGuard 隔离：单个任务抛异常不得拖垮后续任务。
        internal static void SlowTick()
        {
            // ★ 性能采样：推进 FPS 水位
            Perf.Sync();

            // 重建玩家库存 prefab 名快照
            TickGuard("InvSnapshot", RebuildInventorySnapshot);

            // 台账清理：剔除已销毁对象
            TickGuard("GearBuffLedger", GearBuffLedger.CleanupDestroyed);

            // Runs after the snapshot rebuild and the ledger cleanup, so the switches it sets read
            // a fresh inventory snapshot and no longer count destroyed items.
            TickGuard("RefreshWeaponArmed", RefreshWeaponArmed);
            // 各模块 Tick
            TickGuard("MaskMod", MaskMod.Tick);
            // Each name passed to TickGuard is also the key for the one-time error report and for
            // Perf timing. Two tasks with the same name would share one report slot and one timing
            // entry.
            TickGuard("DespairAndPain", DespairAndPainMod.Tick);
            TickGuard("WarriorsArmor", WarriorsArmorMod.Tick);
            TickGuard("CoinOfExtinction", CoinOfExtinctionMod.Tick);
            TickGuard("DecadenceSword", DecadenceCritDamageMod.Tick);
            TickGuard("DarkOmenStack", DarkOmenStackMod.Tick);
            TickGuard("Inscription", InscriptionMod.Tick);
            TickGuard("SylphidsWingAir", SylphidsWingMod.Tick);
            TickGuard("GlacierBreaker", GlacierBreakerMod.Tick);
            TickGuard("ChestOfFlames", ChestOfFlamesMod.Tick);
            TickGuard("PridePillarBurn", Patch_UnbreakablePride_PillarBurn.Tick);
            TickGuard("SageBurnAmplify", Patch_Sage_BurnAmplify.Tick);
            TickGuard("TimeLimitedLife", Patch_TimeLimitedLife_MapCost.Tick);
            TickGuard("ThiefWallet", Patch_Thief_Wallet.Tick);
            TickGuard("BoneLossAttack", BoneLossAttackBonus.Tick);
            TickGuard("CursedLiveEmbers", CursedLiveEmbersMod.Tick);
            TickGuard("LughLightSpirit", LughLightSpiritMod.Tick);
            TickGuard("DesairSpiritPower", DesairSpiritPowerMod.Tick);
            TickGuard("BeastMarkHits", Patch_ManeOfBeastKing.PruneDead);
            TickGuard("SpearVanguard", Patch_SpearVanguard.Tick);
            TickGuard("ChampionGauge", Patch_Champion_Gauge.Tick);
            TickGuard("ArchLichSeal", Patch_ArchLich_SealRework.Tick);
            TickGuard("FlameBootsCd", Patch_GhostRider_FlameBootsCooldown.Tick);
            TickGuard("SoulLooting", Patch_ArchLich_SoulLooting.Tick);
            TickGuard("AgingTime", UpgradeAgingTime.Tick);
            TickGuard("WeaklingDmg", UpgradeWeaklingMod.Tick);
            TickGuard("GamblerEnergy", Patch_Gambler_EnergyBar.Tick);
            // Drops stale entries from the match cache. A destroyed Unity object compares equal to
            // null through UnityEngine.Object's == operator, so kv.Key == null finds Items whose
            // objects were destroyed while the dictionary still holds the reference.
            TickGuard("MatchCacheCleanup", () =>
            {
                if (_matchCache.Count == 0) return;
                foreach (var kv in _matchCache)
                {
                    // The whole cache is cleared at the first stale key, because removing entries
                    // inside the foreach would invalidate the enumerator. Live items lose their
                    // entry too and are simply matched again by Match on their next lookup.
                    if (kv.Key == null) { _matchCache.Clear(); break; }
                }
            });
        }

        // ---------------- 节流异常处理 ----------------

        // 模块去重集合：同一任务只报一次首例异常
        private static readonly HashSet<string> _tickWarned = new HashSet<string>();

        // 一个 tick 任务跑一次，异常绝不向上抛。
        private static void TickGuard(string name, Action a)
        {
            // Any exception, from the task or from the timing code, ends in TickError instead of
            // propagating. The rest of SlowTick therefore still runs.
            try
            {
                // A null delegate is treated as a task with nothing to do.
                if (a == null) return;
                // ★ 性能：仅 Diag/Perf 开启时才计时
                bool diag = Diag != null && Diag.Value;
                // With neither Diag nor Perf.On set, the task runs with no timing overhead at all.
                if (!diag && !Perf.On) { a(); return; }
                long t0 = Stopwatch.GetTimestamp();
                a();
                // Stopwatch timestamps count Stopwatch.Frequency ticks per second. For example, a
                // delta of 25,000 ticks at a frequency of 10,000,000 gives 25,000 × 1000 /
                // 10,000,000 = 2.5 ms.
                double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
                Perf.Tick(name, ms);   // 水位统计
                // In Diag mode a task taking 1 ms or more is also reported; 2.5 ms prints as "2.5"
                // and 1.0 ms as "1".
                if (diag && ms >= 1.0) D.Warn("[PERF] SlowTick." + name + " 耗时 " + ms.ToString("0.##") + " ms");
            }
            catch (Exception e) { TickError(name, e); }
        }

        // 首例异常落 D.Warn，后续静默
        internal static void TickError(string module, Exception e)
        {
            // HashSet.Add returns false for a module name already recorded, so only the first
            // exception per name reaches D.Warn, with the full exception text. A null exception
            // short-circuits before Add and does not use up the slot. The empty catch keeps the
            // reporting itself from ever throwing back into TickGuard or a RefreshWeaponArmed
            // caller.
            try { if (e == null || !_tickWarned.Add(module)) return; D.Warn("[SLOWTICK] " + module + " 每秒任务抛异常（后续同类不再打印）: " + e); }
            catch { }
        }

        // ---------------- 字段覆盖 ----------------
        // 对命中规则的装备执行各类字段覆盖、模块初始化、刻印交换与 stat 清理。
        internal static void ApplyFieldOverrides(Item item)
        {
            // Runs on every equip of an item, not just the first. The override writers below
            // compare against the current value before writing, so a repeat equip changes nothing
            // they already set. The whole body sits in one try, so a failure skips the remaining
            // steps for this item only.
            try
            {
                // Each name is read in its own try, so a throwing name or displayName getter does
                // not stop matching. Here the two names only feed the Diag line and the dump
                // bookkeeping.
                string itemPrefabName = null;
                string itemDisplayName = null;
                try { itemPrefabName = item.name; } catch { }
                try { itemDisplayName = item.displayName; } catch { }
                // _seenEquipNames.Add is true only the first time a prefab name appears. The set
                // is never cleared, so each prefab gets one [GEARIN] line however often it is
                // equipped.
                if (Diag != null && Diag.Value && itemPrefabName != null && _seenEquipNames.Add(itemPrefabName))
                    D.Line("[GEARIN] 装备 prefab=" + itemPrefabName + "  显示名=" + (itemDisplayName ?? "<空>"));

                // Match caches its answer per Item instance, including null for unmatched items.
                // OnEquipped's Match call in the postfix therefore reuses this result.
                var matched = Match(item);
                // Resolves the reflected attacher fields once. The FieldOverrides walk further
                // down depends on them.
                EnsureAttacherFields();

                // 能力字段覆盖
                if (matched != null && matched.AbilityFieldOverrides != null && matched.AbilityFieldOverrides.Count > 0)
                    ApplyAbilityOverrides(item, matched);

                // 操作字段覆盖
                if (matched != null && matched.OperationFieldOverrides != null && matched.OperationFieldOverrides.Count > 0)
                    ApplyOperationOverrides(item, matched);

                // 触发器字段覆盖
                if (matched != null && matched.TriggerFieldOverrides != null && matched.TriggerFieldOverrides.Count > 0)
                    ApplyTriggerOverrides(item, matched);

                // Each module flag hands the item to that module's Init. These calls come after
                // the ability, operation and trigger override passes, so every Init sees the
                // fields already rewritten.
                if (matched != null && matched.BibleMod) BibleMod.Init(item);

                if (matched != null && matched.ManaProbe) ManaProbe.Init(item);

                if (matched != null && matched.PrideMod) PrideMod.Init(item);

                if (matched != null && matched.RavenProbe) RavenProbe.Init(item);

                if (matched != null && matched.BoneOfSpeedMod) BoneOfSpeedMod.Init(item);

                // The prism rule calls Patch_Prism_Drop.Prewarm instead of an Init.
                if (matched != null && matched.PrismMod) Patch_Prism_Drop.Prewarm(item);
                if (matched != null && matched.SylphidsWingMod) SylphidsWingMod.Init(item);
                if (matched != null && matched.GlacierBreakerMod) GlacierBreakerMod.Init(item);
                if (matched != null && matched.ChestOfFlamesMod) ChestOfFlamesMod.Init(item);
                if (matched != null && matched.CursedLiveEmbersMod) CursedLiveEmbersMod.Init(item);
                if (matched != null && matched.LughLightSpiritMod) LughLightSpiritMod.Init(item);
                if (matched != null && matched.DesairSpiritPowerMod) DesairSpiritPowerMod.Init(item);
                if (matched != null && matched.ArchitectMod) ArchitectBreastplateMod.Init(item);
                if (matched != null && matched.DespairAndPainMod) DespairAndPainMod.Init(item);
                if (matched != null && matched.WarriorsArmorMod) WarriorsArmorMod.Init(item);
                if (matched != null && matched.CoinOfExtinctionMod) CoinOfExtinctionMod.Init(item);
                // The DecadenceSword flag starts no module here; it only sends a status line to
                // D.Line. The rule's cooldown and area scale come from its override maps above.
                if (matched != null && matched.DecadenceSwordMod)
                    D.Line("[DECADENCE] 腐败之剑已接管：腐化区域冷却 20→15 秒、区域缩放 ×1.5；站在区域内每件暴击伤害 +" + 0.3.ToString() + "（PercentPoint 挂 stat，离开区域立即摘除）");

                // 刻印交换
                if (matched != null && matched.KeywordSwapFrom != 0 && matched.KeywordSwapTo != 0)
                    KeywordSwap.Apply(item, matched.KeywordSwapFrom, matched.KeywordSwapTo, matched.Names[0]);
                // A second, independent swap pair, used by DarkClouds to replace two inscriptions.
                // A zero on either side disables a pair, so inscription key 0 can be neither the
                // source nor the target of a swap.
                if (matched != null && matched.KeywordSwapFrom2 != 0 && matched.KeywordSwapTo2 != 0)
                    KeywordSwap.Apply(item, matched.KeywordSwapFrom2, matched.KeywordSwapTo2, matched.Names[0]);

                // Item 自身字段覆盖
                if (matched != null && matched.ItemFieldOverrides != null && matched.ItemFieldOverrides.Count > 0)
                {
                    // Writes straight onto the Item instance by field name, searching public and
                    // non-public instance fields. Enum fields go through Enum.ToObject, so an
                    // integer such as 0x20 becomes the enum member with that numeric value. Every
                    // other field type goes through Convert.ChangeType.
                    foreach (var kv in matched.ItemFieldOverrides)
                    {
                        FieldInfo fi = typeof(Item).GetField(kv.Key, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                        if (fi == null) { D.Warn("[GEAR] Item 无字段 " + kv.Key); continue; }
                        object oldVal = fi.GetValue(item);
                        object newVal = fi.FieldType.IsEnum ? Enum.ToObject(fi.FieldType, Convert.ToInt64(kv.Value)) : Convert.ChangeType(kv.Value, fi.FieldType);
                        // A field that already holds the target value is skipped, so a repeat
                        // equip produces no duplicate output line.
                        if (object.Equals(oldVal, newVal)) continue;
                        fi.SetValue(item, newVal);
                        D.Line("[GEAR] " + matched.Names[0] + " 字段覆盖 " + kv.Key + ": " + oldVal?.ToString() + " -> " + newVal?.ToString());
                    }
                }

                // 静态 stat 清理（ClearStat）
                if (matched != null && matched.ClearStat)
                {
                    // Empties the item's built-in stat list by giving the existing Values object a
                    // zero-length array; the Values instance itself stays in place. A null or
                    // already empty list is left alone, so only the first equip does anything. A
                    // failure is reported and the remaining steps continue.
                    try
                    {
                        var s = item.stat;
                        if (s != null && s.values != null && s.values.Length > 0)
                        {
                            D.Line("[GEAR] " + matched.Names[0] + " 清空自带 stat（" + s.values.Length + " 条）");
                            s.values = new Value[0];
                        }
                    }
                    catch (Exception e) { D.Warn("ClearStat 失败: " + e.Message); }
                }

                // From here on only FieldOverrides remain, and they are applied by walking the
                // attacher's object graph. Rules without them, and unmatched items, stop here. In
                // Diag mode they first get one container dump per prefab.
                if (matched == null || matched.FieldOverrides == null || matched.FieldOverrides.Count == 0)
                {
                    // Diag: 每个装备 prefab 只 dump 一次容器结构
                    if (Diag != null && Diag.Value && itemPrefabName != null && _seenDumpNames.Add(itemPrefabName)) DumpContainer(item, matched);
                    return;
                }

                // Returns at once when the field is already resolved. Kept as a cheap guard right
                // before the attacher is read.
                EnsureAttacherFields();
                // No attacher field, or a null attacher, leaves no graph to walk, so
                // FieldOverrides are skipped without a message.
                object attacher = _attacherField == null ? null : _attacherField.GetValue(item);
                if (attacher == null) return;

                // Switching to the runtime type lets Walk's Subcomponents branch recognise this
                // exact attacher, and anything assignable to its type, and enumerate its
                // _components.
                _subcomponentsType = attacher.GetType();
                // The walk state is static and shared with DumpContainer. It must be reset before
                // each walk; otherwise objects visited while walking an earlier item would be
                // skipped, and the counters would keep adding up.
                _walkVisited.Clear();
                _walkAbilities = 0;
                _walkWrites = 0;
                // Walking starts at depth 0; Walk does not enter anything deeper than 6.
                Walk(attacher, matched, 0);
                D.Line("[GEAR] " + matched.Names[0] + " 覆盖完成: 命中能力对象 " + _walkAbilities + " 个, 写入 " + _walkWrites + " 处");
            }
            catch (Exception e) { D.Err("字段覆盖异常(" + item.name + ")：" + e.Message); }
        }

        // ---------- 能力字段覆盖（命中挂载的能力组件）----------
        // 枚举装备下所有 AbilityComponent，按字段路径写字段。
        // 字段路径 "节点名._field" 里的节点名匹配能力的类名（"*" 匹配任意）。
        internal static void ApplyAbilityOverrides(Item item, GearRule rule)
        {
            // Any null input returns at once. Otherwise every AbilityComponent under the item,
            // inactive ones included, is visited, and each override key is tried on that
            // component's Ability.
            if (item == null || rule == null || rule.AbilityFieldOverrides == null) return;

            AbilityComponent[] comps;
            try { comps = item.GetComponentsInChildren<AbilityComponent>(true); }
            catch (Exception e) { D.Warn("[GEAR] " + rule.Names[0] + " 遍历能力组件失败: " + e.Message); return; }

            // hit counts both real writes and fields that already held the target value. The
            // warning at the end therefore fires only when no key reached any field on any
            // component.
            int hit = 0;
            // Distinct Ability type names seen. They are used only in the warning, to show which
            // node names a key could have used.
            var seenTypes = new List<string>();   // DIAG：候选能力实际类名
            for (int i = 0; i < comps.Length; i++)
            {
                var c = comps[i];
                if (c == null) continue;

                Ability ab = null;
                // A component whose ability getter throws is skipped, and so is one whose ability
                // is null or not an Ability.
                try { ab = c.ability as Ability; } catch { continue; }
                if (ab == null) continue;

                System.Type abType = ab.GetType();
                string abName = abType.Name;
                if (!seenTypes.Contains(abName)) seenTypes.Add(abName);
                // Every key is tried against every ability. A wildcard key such as
                // "*._cooldownTime" writes to each ability whose type chain has that field. A
                // named key reaches only abilities whose exact runtime type name, not a base class
                // name, equals the node.
                foreach (var kv in rule.AbilityFieldOverrides)
                {
                    string key = kv.Key;
                    // '#nz' 后缀：只改非零字段
                    bool onlyNonZero = false;
                    // Example: "OperationByTrigger._duration#nz" becomes
                    // "OperationByTrigger._duration" with onlyNonZero set, so an ability whose
                    // duration is 0 keeps it.
                    if (key.EndsWith("#nz", StringComparison.Ordinal)) { onlyNonZero = true; key = key.Substring(0, key.Length - 3); }
                    int dot = key.IndexOf('.');
                    // A key needs a node name before its first dot; "_x" (no dot) and ".x" (dot at
                    // 0) are ignored.
                    if (dot <= 0) continue;

                    string nodeName = key.Substring(0, dot);
                    // nodeName 可以是 "*" 通配，匹配任意能力
                    if (nodeName != "*" && nodeName != abName) continue;

                    // Everything after the first dot is the field path. For example,
                    // "StigmaLeg._debuff._additionalHitDamage._value" yields _debuff →
                    // _additionalHitDamage → _value: the first two are read as containers and the
                    // last one is written.
                    string fieldPath = key.Substring(dot + 1);

                    // 按字段路径逐段下钻到目标字段（支持任意层级）
                    string[] path = fieldPath.Split('.');
                    object cur = ab;
                    System.Type curType = abType;
                    FieldInfo finalFi = null;
                    bool containerNull = false;
                    // Descends one segment per iteration. Each name is looked up on the declared
                    // field type of the previous segment and its base types, not on the runtime
                    // type of the value. A missing segment leaves finalFi null, and the key is
                    // skipped for this ability.
                    for (int pi = 0; pi < path.Length; pi++)
                    {
                        if (cur == null) { containerNull = true; break; }
                        FieldInfo fi = null;
                        // 沿继承链往上找（基类私有字段对派生类型的 GetField 不可见）
                        for (System.Type fiType = curType; fiType != null && fiType != typeof(object); fiType = fiType.BaseType)
                        {
                            fi = fiType.GetField(path[pi],
                                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                            if (fi != null) break;
                        }
                        if (fi == null) break;

                        if (pi < path.Length - 1)
                        {
                            // A read that throws is treated like a null container, so the key is
                            // skipped instead of writing into the wrong object.
                            try { cur = fi.GetValue(cur); } catch { containerNull = true; break; }
                            curType = fi.FieldType;
                        }
                        else finalFi = fi;
                    }
                    if (containerNull || finalFi == null) continue;

                    try
                    {
                        var oldVal = finalFi.GetValue(cur);
                        // With #nz the current value is read as a number; a value that cannot
                        // convert counts as 0. Anything within 1e-9 of zero is left untouched.
                        if (onlyNonZero)
                        {
                            double oldNum;
                            try { oldNum = Convert.ToDouble(oldVal); } catch { oldNum = 0.0; }
                            if (Math.Abs(oldNum) < 1e-9) continue;
                        }
                        // A Func<Values> value is a factory, called once for each field it
                        // reaches, so every field gets its own new Values instance. It applies
                        // only when the field's type is exactly Values; otherwise the value falls
                        // through to the scalar conversion below.
                        Func<Values> makeValues = kv.Value as Func<Values>;
                        if (makeValues != null && finalFi.FieldType == typeof(Values))
                        {
                            // Values：整体替换
                            Values newValues = makeValues();
                            if (newValues == null) continue;   // null：不改写字段
                            // Contents are compared instead of references, because the factory
                            // builds a fresh instance each time. An equal list counts as a hit
                            // without a write.
                            if (sameStatValues(oldVal as Values, newValues))
                            {
                                hit++;   // 内容已相等：不重复写
                                continue;
                            }
                            finalFi.SetValue(cur, newValues);
                            hit++;
                            D.Line("[GEAR] " + rule.Names[0] + " 能力字段 " + abName + "." + fieldPath + ": " + statValuesToString(oldVal as Values) + " -> " + statValuesToString(newValues));
                            continue;
                        }
                        // Enums take the value as a long through Enum.ToObject; any other type
                        // goes through Convert.ChangeType. So an int such as 999 fits an int
                        // field, and a double 0.5 aimed at a float field becomes 0.5f. A value
                        // that cannot convert throws, and the catch below reports it.
                        object newVal = finalFi.FieldType.IsEnum ? Enum.ToObject(finalFi.FieldType, Convert.ToInt64(kv.Value)) : Convert.ChangeType(kv.Value, finalFi.FieldType);
                        if (object.Equals(oldVal, newVal)) { hit++; continue; }   // 已与目标值相等——不重复写、不重复打印
                        finalFi.SetValue(cur, newVal);
                        hit++;
                        D.Line("[GEAR] " + rule.Names[0] + " 能力字段 " + abName + "." + fieldPath + ": " + oldVal?.ToString() + " -> " + newVal?.ToString());
                    }
                    catch (Exception e) { D.Warn("[GEAR] " + rule.Names[0] + " 写 " + abName + "." + fieldPath + " 失败: " + e.Message); }
                }
            }

            // Warns at most once per call, and only when nothing matched. The message lists the
            // ability type names found, or says that no AbilityComponent exists.
            if (hit == 0)
                D.Warn("[GEAR] " + rule.Names[0] + " 能力字段覆盖未命中（实际能力类名: " + (seenTypes.Count == 0 ? "无（未找到 AbilityComponent）" : string.Join(", ", seenTypes.ToArray())) + "）");
        }

        // 比较两个 Values 的内容（逐项 categoryIndex / kindIndex / value 相等）——
        // 每次重新生成的 Values 实例内容相等时不重复写。
        private static bool sameStatValues(Values a, Values b)
        {
            // The same reference, including two nulls, is equal; a null on only one side is not.
            if (object.ReferenceEquals(a, b)) return true;
            if (a == null || b == null) return false;
            Value[] va = a.values; Value[] vb = b.values;
            if (va == null || vb == null) return false;
            // Lists of different length differ. Entries are compared by position, so the same
            // entries in another order count as different.
            if (va.Length != vb.Length) return false;
            for (int i = 0; i < va.Length; i++)
            {
                Value x = va[i]; Value y = vb[i];
                if (x == null || y == null) return false;
                if (x.categoryIndex != y.categoryIndex || x.kindIndex != y.kindIndex) return false;
                // Values within 1e-9 of each other count as equal; e.g. 0.5 and 0.5000000001
                // match.
                if (Math.Abs(x.value - y.value) > 1e-9) return false;
            }
            return true;
        }

        /// <summary>
        /// Formats a Values list for output as "[c:k=v, ...]", where c and k are the raw category
        /// and kind indices. A null object or null array prints "&lt;null&gt;", and a null entry
        /// prints "null".
        /// </summary>
        private static string statValuesToString(Values v)
        {
            if (v == null || v.values == null) return "<null>";
            var sb = new StringBuilder("[");
            for (int i = 0; i < v.values.Length; i++)
            {
                Value x = v.values[i];
                if (i > 0) sb.Append(", ");
                if (x == null) { sb.Append("null"); continue; }
                sb.Append(x.categoryIndex).Append(':').Append(x.kindIndex).Append('=').Append(x.value);
            }
            return sb.Append(']').ToString();
        }

        // ---------- 操作字段覆盖（命中 CharacterOperation）----------
        // 遍历 item 的 CharacterOperation 子组件，字段路径 "节点名._field"。
        internal static void ApplyOperationOverrides(Item item, GearRule rule)
        {
            // Same scheme as ApplyAbilityOverrides, applied to each CharacterOperation under the
            // item, with the node matched against the operation's runtime type name. There is no
            // #nz suffix and no Values factory here, so every value takes the scalar conversion.
            // For "SummonOperationRunner._scale._value", _scale is read from the runner and _value
            // is written inside it.
            if (item == null || rule == null || rule.OperationFieldOverrides == null) return;

            CharacterOperation[] ops;
            try { ops = item.GetComponentsInChildren<CharacterOperation>(true); }
            catch (Exception e) { D.Warn("[GEAR] " + rule.Names[0] + " 遍历操作组件失败: " + e.Message); return; }

            int hit = 0;
            var seenTypes = new List<string>();   // DIAG：候选操作实际类名
            for (int i = 0; i < ops.Length; i++)
            {
                var o = ops[i];
                if (o == null) continue;

                System.Type opType = o.GetType();
                string opName = opType.Name;
                if (!seenTypes.Contains(opName)) seenTypes.Add(opName);

                foreach (var kv in rule.OperationFieldOverrides)
                {
                    string key = kv.Key;
                    int dot = key.IndexOf('.');
                    if (dot <= 0) continue;

                    string nodeName = key.Substring(0, dot);
                    if (nodeName != "*" && nodeName != opName) continue;

                    string fieldPath = key.Substring(dot + 1);
                    string[] path = fieldPath.Split('.');
                    object cur = o;
                    System.Type curType = opType;
                    FieldInfo finalFi = null;
                    bool containerNull = false;
                    for (int pi = 0; pi < path.Length; pi++)
                    {
                        if (cur == null) { containerNull = true; break; }
                        // 逐段沿继承链找(同 ApplyAbilityOverrides)
                        FieldInfo fi = null;
                        for (System.Type fiType = curType; fiType != null && fiType != typeof(object); fiType = fiType.BaseType)
                        {
                            fi = fiType.GetField(path[pi],
                                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                            if (fi != null) break;
                        }
                        if (fi == null) break;
                        if (pi < path.Length - 1)
                        {
                            try { cur = fi.GetValue(cur); } catch { containerNull = true; break; }
                            curType = fi.FieldType;
                        }
                        else finalFi = fi;
                    }
                    if (containerNull || finalFi == null) continue;

                    try
                    {
                        var oldVal = finalFi.GetValue(cur);
                        // Conversion as in the ability pass: a 1.5f aimed at a float field stays
                        // 1.5f, and an int aimed at an enum field becomes that member.
                        object newVal = finalFi.FieldType.IsEnum ? Enum.ToObject(finalFi.FieldType, Convert.ToInt64(kv.Value)) : Convert.ChangeType(kv.Value, finalFi.FieldType);
                        if (object.Equals(oldVal, newVal)) { hit++; continue; }   // 已与目标值相等——不重复写、不重复打印（同 ApplyAbilityOverrides）
                        finalFi.SetValue(cur, newVal);
                        hit++;
                        D.Line("[GEAR] " + rule.Names[0] + " 操作字段 " + opName + "." + fieldPath + ": " + oldVal?.ToString() + " -> " + newVal?.ToString());
                    }
                    catch (Exception e) { D.Warn("[GEAR] " + rule.Names[0] + " 写 " + opName + "." + fieldPath + " 失败: " + e.Message); }
                }
            }

            // Reports the operation type names found when no key reached any operation.
            if (hit == 0)
                D.Warn("[GEAR] " + rule.Names[0] + " 操作字段覆盖未命中（实际操作类名: " + (seenTypes.Count == 0 ? "无（未找到 CharacterOperation）" : string.Join(", ", seenTypes.ToArray())) + "）");
        }

        // ---------- 触发器字段覆盖（命中触发器）----------
        // 遍历 item 的 TriggerComponent 子组件，取其 _trigger 实例，字段路径 "节点名._field"（节点名匹配触发器类名）。
        internal static void ApplyTriggerOverrides(Item item, GearRule rule)
        {
            // Same scheme again, but the target is the object held in each TriggerComponent's
            // _trigger field, and the node matches that trigger's runtime type name. A
            // "*._cooldownTime" key writes 0 into every trigger whose type chain has that field.
            if (item == null || rule == null || rule.TriggerFieldOverrides == null) return;

            Characters.Abilities.Triggers.TriggerComponent[] tcs;
            try { tcs = item.GetComponentsInChildren<Characters.Abilities.Triggers.TriggerComponent>(true); }
            catch (Exception e) { D.Warn("[GEAR] " + rule.Names[0] + " 遍历触发器组件失败: " + e.Message); return; }

            int hit = 0;
            var seenTypes = new List<string>();   // DIAG：候选触发器实际类名
            for (int i = 0; i < tcs.Length; i++)
            {
                var tc = tcs[i];
                if (tc == null) continue;

                // 取触发器实例：沿继承链找 _trigger 字段
                object trigObj = null;
                {
                    // Each type is checked with DeclaredOnly while climbing the chain, so the
                    // nearest declaration wins. The search stops at the first declaring type even
                    // when the read throws, leaving trigObj null.
                    for (System.Type t2 = tc.GetType(); t2 != null && t2 != typeof(object); t2 = t2.BaseType)
                    {
                        FieldInfo fT = t2.GetField("_trigger", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                        if (fT != null)
                        {
                            try { trigObj = fT.GetValue(tc); } catch { }
                            break;
                        }
                    }
                }
                // Components without a readable trigger are skipped and do not appear in the
                // warning's type list.
                if (trigObj == null) continue;

                System.Type trigType = trigObj.GetType();
                string trigName = trigType.Name;
                if (!seenTypes.Contains(trigName)) seenTypes.Add(trigName);

                foreach (var kv in rule.TriggerFieldOverrides)
                {
                    string key = kv.Key;
                    int dot = key.IndexOf('.');
                    if (dot <= 0) continue;

                    string nodeName = key.Substring(0, dot);
                    if (nodeName != "*" && nodeName != trigName) continue;

                    string fieldPath = key.Substring(dot + 1);
                    string[] path = fieldPath.Split('.');
                    object cur = trigObj;
                    System.Type curType = trigType;
                    FieldInfo finalFi = null;
                    bool containerNull = false;
                    for (int pi = 0; pi < path.Length; pi++)
                    {
                        if (cur == null) { containerNull = true; break; }
                        FieldInfo fi = null;
                        for (System.Type fiType = curType; fiType != null && fiType != typeof(object); fiType = fiType.BaseType)
                        {
                            fi = fiType.GetField(path[pi],
                                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                            if (fi != null) break;
                        }
                        if (fi == null) break;
                        if (pi < path.Length - 1)
                        {
                            try { cur = fi.GetValue(cur); } catch { containerNull = true; break; }
                            curType = fi.FieldType;
                        }
                        else finalFi = fi;
                    }
                    if (containerNull || finalFi == null) continue;

                    try
                    {
                        var oldVal = finalFi.GetValue(cur);
                        object newVal = finalFi.FieldType.IsEnum ? Enum.ToObject(finalFi.FieldType, Convert.ToInt64(kv.Value)) : Convert.ChangeType(kv.Value, finalFi.FieldType);
                        if (object.Equals(oldVal, newVal)) { hit++; continue; }   // 已与目标值相等——不重复写、不重复打印（同 ApplyAbilityOverrides）
                        finalFi.SetValue(cur, newVal);
                        hit++;
                        D.Line("[GEAR] " + rule.Names[0] + " 触发器字段 " + trigName + "." + fieldPath + ": " + oldVal?.ToString() + " -> " + newVal?.ToString());
                    }
                    catch (Exception e) { D.Warn("[GEAR] " + rule.Names[0] + " 写 " + trigName + "." + fieldPath + " 失败: " + e.Message); }
                }
            }

            if (hit == 0)
                D.Warn("[GEAR] " + rule.Names[0] + " 触发器字段覆盖未命中（实际触发器类名: " + (seenTypes.Count == 0 ? "无（未找到 TriggerComponent）" : string.Join(", ", seenTypes.ToArray())) + "）");
        }

        /// <summary>
        /// Resolves Item._abilityAttacher, then _components on the attacher's declared type or the
        /// first base type that has it, and caches both statically. The early return tests only
        /// _attacherField. If the attacher field is missing, the lookup and its warning repeat on
        /// every call. If the attacher is found but _components is not, the warning appears once
        /// and the lookup is never retried.
        /// </summary>
        internal static void EnsureAttacherFields()
        {
            if (_attacherField != null) return;
            // Item 的私有字段 _abilityAttacher，用 AccessTools.Field 解析
            _attacherField = AccessTools.Field(typeof(Item), "_abilityAttacher");
            if (_attacherField != null)
            {
                // Starts from the declared field type; ApplyFieldOverrides later narrows it to the
                // runtime attacher type.
                _subcomponentsType = _attacherField.FieldType;
                // _components 可能声明在基类上：沿继承链上溯一次并缓存
                for (System.Type t = _subcomponentsType; t != null && t != typeof(object); t = t.BaseType)
                {
                    _attacherComponents = t.GetField("_components",
                        BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                    if (_attacherComponents != null) break;
                }
                if (_attacherComponents == null) D.Warn("Subcomponents 容器字段 _components 未找到——字段覆盖将失效");
            }
            else
            {
                D.Warn("Item._abilityAttacher 字段未找到——字段覆盖与容器 dump 将失效");
            }
        }

        // Diag: dump 装备 _abilityAttacher 的容器 GameObject 上的组件，并逐个 Walk
        private static void DumpContainer(Item item, GearRule rule)
        {
            // Diagnostic dump: lists every component under the attacher's _container GameObject,
            // then walks them with [WALK] tracing. The caller dumps only when the rule is null or
            // has no FieldOverrides, so this walk reports but never writes.
            try
            {
                object attacher = _attacherField == null ? null : _attacherField.GetValue(item);
                if (attacher == null) { D.Line("[WALK] attachers = null"); return; }

                FieldInfo cFi = null;
                // _container is looked up along the attacher's type chain. If the field is missing
                // or its value is null, the dump ends with a one-line note.
                for (System.Type t = attacher.GetType(); t != null && t != typeof(object); t = t.BaseType)
                {
                    cFi = t.GetField("_container", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                    if (cFi != null) break;
                }
                object container = cFi == null ? null : cFi.GetValue(attacher);
                if (container == null) { D.Line("[WALK] 容器 = null"); return; }

                var go = container as GameObject;
                // Casting to object before the null test bypasses UnityEngine.Object's overloaded
                // ==. Only a failed cast reaches this branch, which reports the container's type
                // name instead.
                if ((object)go == null) { D.Line("[WALK] 容器类型: " + container.GetType().FullName); return; }

                UnityEngine.Component[] all = go.GetComponentsInChildren<UnityEngine.Component>(true);
                var sb = new StringBuilder();
                for (int k = 0; k < all.Length; k++)
                {
                    if (all[k] != null) sb.Append(all[k].GetType().Name).Append(' ');
                }
                D.Line("[WALK] 容器 GameObject=" + go.name + "  组件 " + all.Length + " 个: " + sb);

                // Resets the shared walk state, so objects visited by an earlier walk are not
                // skipped here.
                _walkVisited.Clear();
                _walkAbilities = 0;
                _walkWrites = 0;
                // AbilityComponents are walked first. Then every other component is walked, except
                // Transforms and the AbilityComponents already covered. The shared visited set
                // stops an object reached from both passes from being traced twice.
                AbilityComponent[] comps = go.GetComponentsInChildren<AbilityComponent>(true);
                for (int n = 0; n < comps.Length; n++)
                {
                    try { Walk(comps[n], rule, 0); }
                    catch (Exception e) { D.Warn("[WALK] 组件 walk 异常(" + comps[n].GetType().Name + "): " + e.Message); }
                }
                for (int p = 0; p < all.Length; p++)
                {
                    if (all[p] == null || all[p] is AbilityComponent || all[p] is UnityEngine.Transform) continue;
                    try { Walk(all[p], rule, 0); }
                    catch (Exception e) { D.Warn("[WALK] 组件 walk 异常(" + all[p].GetType().Name + "): " + e.Message); }
                }
            }
            catch (Exception e) { D.Warn("[WALK] 容器 dump 失败: " + e.Message); }
        }

        // Walk 的访问集合（防重复/成环）
        private static readonly HashSet<object> _walkVisited = new HashSet<object>();

        /// <summary>
        /// Shared empty map used when a rule's FieldOverrides is null, so ApplyOverrides can loop
        /// without a separate null check; nothing ever adds to it.
        /// </summary>
        private static readonly Dictionary<string, object> EmptyOverrides = new Dictionary<string, object>();

        // 同一 prefab 的装备 [DIAG] 只打印一次，避免日志刷屏
        private static readonly HashSet<string> _seenEquipNames = new HashSet<string>();
        /// <summary>
        /// Prefab names already dumped by DumpContainer. Like _seenEquipNames it is never cleared,
        /// so each prefab is dumped at most once.
        /// </summary>
        private static readonly HashSet<string> _seenDumpNames = new HashSet<string>();

        // 玩家库存中装备 prefab 名快照（每秒重建）
        private static readonly HashSet<string> _invPrefabs = new HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// True only after a complete, successful rebuild. PlayerHoldsPrefab relies on the snapshot
        /// only then; otherwise it scans the inventory directly.
        /// </summary>
        private static bool _invSnapshotReady = false;

        /// <summary>
        /// Reset before each walk. _walkAbilities counts the Ability or CharacterOperation objects
        /// reached; _walkWrites counts the fields ApplyOverrides actually changed.
        /// </summary>
        private static int _walkAbilities = 0;
        private static int _walkWrites = 0;

        /// <summary>
        /// Recursive walk over the attacher's object graph that applies rule.FieldOverrides to
        /// every Ability or CharacterOperation it reaches. It handles three kinds of object:
        /// ability-like objects, Subcomponents containers, and attachers, components or
        /// container-like objects; anything else is a leaf. The visited set and the depth limit
        /// keep the walk finite.
        /// </summary>
        private static void Walk(object obj, GearRule rule, int depth)
        {
            // Depths of 7 and beyond are not entered. For example, attacher (0) → component (1) →
            // ability (2) → nested operation (3) leaves three more levels.
            if (obj == null || depth > 6) return;
            // HashSet.Add returns false for an object already visited in this walk. That breaks
            // reference cycles and stops a shared object from getting its overrides twice.
            if (!_walkVisited.Add(obj)) return;

            bool diag = (Diag != null && Diag.Value);
            var t = obj.GetType();
            if (diag) D.Line("[WALK] d" + depth + " " + t.FullName);

            // 命中能力(Ability) 或 操作(CharacterOperation)：应用字段覆盖
            bool isAbilityLike = typeof(Characters.Abilities.Ability).IsAssignableFrom(t)
                              || typeof(Characters.Operations.CharacterOperation).IsAssignableFrom(t);

            // Ability-like objects get their overrides first and then have their fields descended.
            // The method then returns, so the container branches below never handle an Ability or
            // an operation.
            if (isAbilityLike)
            {
                _walkAbilities++;
                if (diag) DumpScalars(obj, t);
                ApplyOverrides(obj, t, rule, diag);
                // 下钻看起来像能力/操作/容器/集合的字段
                foreach (var fld in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    // Static and readonly fields are skipped, so a readonly field is never
                    // descended even when it holds an ability.
                    if (fld.IsStatic || fld.IsInitOnly) continue;
                    var ft = fld.FieldType;
                    // Descends into fields typed as Ability or CharacterOperation, types whose
                    // name ends in Subcomponents, and any non-string IEnumerable.
                    if (typeof(Characters.Abilities.Ability).IsAssignableFrom(ft)
                        || typeof(Characters.Operations.CharacterOperation).IsAssignableFrom(ft)
                        || ft.Name.EndsWith("Subcomponents")
                        || (typeof(System.Collections.IEnumerable).IsAssignableFrom(ft) && ft != typeof(string)))
                    {
                        if (diag) D.Line("[WALK]   下钻字段 " + fld.Name + " : " + ft.Name);
                        Walk(fld.GetValue(obj), rule, depth + 1);
                    }
                }
                return;
            }

            // Subcomponents 容器：取 _components 枚举组件
            if ((_subcomponentsType != null && _subcomponentsType.IsAssignableFrom(t)) || (t.FullName != null && t.FullName.EndsWith("Subcomponents")))
            {
                // 沿继承链取 _components；找不到则用已缓存的 _attacherComponents
                FieldInfo fSc = null;
                // _components is looked up on this object's own type chain first. When none is
                // found, the field resolved for the attacher type is used instead.
                for (System.Type tt = t; tt != null && tt != typeof(object); tt = tt.BaseType)
                {
                    fSc = tt.GetField("_components", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                    if (fSc != null) break;
                }
                fSc = fSc ?? _attacherComponents;
                object arr = fSc == null ? null : fSc.GetValue(obj);
                if (diag) D.Line("[WALK]   Subcomponents._components = " + (arr == null ? "null" : (ArrLen(arr) + " 项")));
                var children = arr as System.Collections.IEnumerable;
                // Each element is walked one level deeper. A missing or non-enumerable _components
                // value ends this branch with nothing walked.
                if (children != null) { foreach (var child in children) Walk(child, rule, depth + 1); }
                return;
            }

            // 仅继续下钻真正的容器/组件(AbilityAttacher / AbilityComponent)
            bool isAttacher  = typeof(AbilityAttacher).IsAssignableFrom(t);
            bool isComponent = typeof(AbilityComponent).IsAssignableFrom(t);
            // 其他对象：只在像容器(_components 为 Subcomponents 或有 _operation)时下钻
            bool isRoute = !isAttacher && !isComponent;
            // Any other type is followed only if GetField on its runtime type finds a _components
            // field whose type name ends in Subcomponents, or any _operation field.
            if (isRoute)
            {
                var fComps = t.GetField("_components", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                isRoute = (fComps != null && fComps.FieldType.Name.EndsWith("Subcomponents")) ||
                          (t.GetField("_operation", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance) != null);
            }
            if (isAttacher || isComponent || isRoute)
            {
                foreach (var fld in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (fld.IsStatic || fld.IsInitOnly) continue;
                    var ft = fld.FieldType;
                    // 只追进容器/组件 & Subcomponents 容器
                    bool recurse = fld.Name == "_components"
                                || fld.Name == "_operation"   // 内联操作实例须显式走
                                || typeof(AbilityAttacher).IsAssignableFrom(ft)
                                || typeof(AbilityComponent).IsAssignableFrom(ft)
                                || (_subcomponentsType != null && _subcomponentsType.IsAssignableFrom(ft));
                    // Only fields named _components or _operation, or typed as an attacher, a
                    // component or the current Subcomponents type, are followed; the other fields
                    // of these objects are not inspected.
                    if (!recurse) continue;
                    if (diag) D.Line("[WALK]   下钻字段 " + fld.Name + " : " + ft.Name);
                    Walk(fld.GetValue(obj), rule, depth + 1);
                }
                // AbilityComponent 还有 ability 属性(内联能力)
                if (isComponent)
                {
                    // The component's ability is a property, not a field, so the field loop cannot
                    // reach it and it is walked here explicitly. A throwing getter is reported
                    // only in Diag mode.
                    try { Walk(((Characters.Abilities.AbilityComponent)obj).ability, rule, depth + 1); }
                    catch (Exception e2) { if (diag) D.Warn("[WALK]   ability 属性异常: " + e2.Message); }
                }
            }
            else if (diag)
            {
                D.Line("[WALK]   （非 Attacher/Component，忽略）");
            }
        }

        // 沿继承链读字段，返回 null 表示没有该字段
        internal static object ReadField(object obj, string name)
        {
            // Returns null in cases a caller cannot tell apart: a null object, no field of that
            // name on the type chain, a field whose value is null, or a read that throws.
            if (obj == null) return null;
            for (System.Type tt = obj.GetType(); tt != null && tt != typeof(object); tt = tt.BaseType)
            {
                FieldInfo fi = tt.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                // The first declaring type found wins, so a field on a derived class hides a base
                // field with the same name.
                if (fi != null) { try { return fi.GetValue(obj); } catch { return null; } }
            }
            return null;
        }

        /// <summary>
        /// Diagnostic listing of one object's instance fields. Primitives, enums and strings print
        /// as name=value; Ability, CharacterOperation and enumerable fields print as [name:type];
        /// every other field is left out.
        /// </summary>
        internal static void DumpScalars(object obj, System.Type t)
        {
            var fields = t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            var sb = new System.Text.StringBuilder();
            // The 400-character cap is checked before each field, so the last field appended can
            // push the text past 400.
            for (int i = 0; i < fields.Length && sb.Length < 400; i++)
            {
                var fld = fields[i];
                if (fld.IsStatic) continue;
                var ft = fld.FieldType;
                if (ft.IsPrimitive || ft.IsEnum || ft == typeof(string))
                {
                    try { sb.Append(fld.Name + "=" + fld.GetValue(obj) + "  "); } catch { }
                }
                else if (typeof(Characters.Abilities.Ability).IsAssignableFrom(ft)
                         || typeof(Characters.Operations.CharacterOperation).IsAssignableFrom(ft)
                         || typeof(System.Collections.IEnumerable).IsAssignableFrom(ft))
                {
                    sb.Append("[" + fld.Name + ":" + ft.Name + "]  ");
                }
            }
            D.Line("[WALK]   " + t.Name + " { " + sb + "}");
        }

        // 按 rule.FieldOverrides 写能力/操作对象的字段（单层名或点路径）
        private static void ApplyOverrides(object obj, System.Type t, GearRule rule, bool diag)
        {
            // Applies rule.FieldOverrides to one ability-like object. A key without a dot names a
            // field on the object's type chain; a dotted key is followed segment by segment from
            // this object. Keys that do not resolve are skipped, and Diag mode reports them.
            if (rule == null) return;
            foreach (var kv in (rule.FieldOverrides ?? EmptyOverrides))
            {
                string key = kv.Key;
                int dot = key.IndexOf('.');
                if (dot < 0)
                {
                    // 单层字段名：沿继承链取类型
                    FieldInfo fi = null;
                    for (System.Type tt = t; tt != null && tt != typeof(object); tt = tt.BaseType)
                    {
                        fi = tt.GetField(key, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                        if (fi != null) break;
                    }
                    if (fi == null) { if (diag) D.Line("[WALK]   无字段 " + key); continue; }
                    object orig = fi.GetValue(obj);
                    object target;
                    // The comparison converts the current value to the rule value's type, not the
                    // other way round. For example, a field holding 40.0f compared with an int
                    // rule value of 50 becomes 40, which differs, so 50 is written. If the
                    // conversion fails, the raw current value is compared and will not equal a
                    // value of another type.
                    try { target = Convert.ChangeType(orig, kv.Value.GetType()); }
                    catch { target = orig; }
                    if (object.Equals(target, kv.Value))
                    {
                        if (diag) D.Line("[WALK]   " + key + " 已是 " + kv.Value + "，跳过");
                        continue;
                    }
                    // The written value is converted to the field's declared type, so an int 50
                    // lands as 50f in a float field. A value that cannot convert throws out of
                    // ApplyOverrides and Walk.
                    fi.SetValue(obj, Convert.ChangeType(kv.Value, fi.FieldType));
                    _walkWrites++;
                    D.Line("[GEAR] " + rule.Names[0] + " 字段覆盖 " + key + ": " + orig + " -> " + kv.Value);
                }
                else
                {
                    // 点路径 A.B.C，每层按实例类型继承链解析
                    string[] parts = key.Split('.');
                    // Intermediate segments are read as containers and resolved by their declared
                    // field types. A null container or a missing segment marks the key as
                    // unresolved.
                    object cur = obj; System.Type curType = t; FieldInfo fi = null;
                    bool ok = true;
                    for (int i = 0; i < parts.Length; i++)
                    {
                        if (cur == null) { ok = false; break; }
                        FieldInfo f = null;
                        for (System.Type tt = curType; tt != null && tt != typeof(object); tt = tt.BaseType)
                        {
                            f = tt.GetField(parts[i], BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                            if (f != null) break;
                        }
                        if (f == null) { ok = false; break; }
                        // Unlike the path reads in ApplyAbilityOverrides, these reads are not
                        // wrapped in a try, so a throwing read propagates out of the walk.
                        if (i < parts.Length - 1) { cur = f.GetValue(cur); curType = f.FieldType; }
                        else fi = f;
                    }
                    if (!ok || fi == null) { if (diag) D.Line("[WALK]   路径未命中 " + key); continue; }
                    object orig = fi.GetValue(cur);
                    object target;
                    try { target = Convert.ChangeType(orig, kv.Value.GetType()); }
                    catch { target = orig; }
                    if (object.Equals(target, kv.Value))
                    {
                        if (diag) D.Line("[WALK]   " + key + " 已是 " + kv.Value + "，跳过");
                        continue;
                    }
                    fi.SetValue(cur, Convert.ChangeType(kv.Value, fi.FieldType));
                    _walkWrites++;
                    D.Line("[GEAR] " + rule.Names[0] + " 路径覆盖 " + key + ": " + orig + " -> " + kv.Value);
                }
            }
        }

        /// <summary>
        /// Length used for the Diag line, or -1 when the value is not an array (a List, for
        /// example), because then the cast throws.
        /// </summary>
        private static int ArrLen(object arr)
        {
            try { return ((System.Array)arr).Length; }
            catch { return -1; }
        }

        // ---------------- 装备 ----------------

        // 描述查询（Tooltip 补丁用）：去掉 key 首尾各 5 个字符得到装备名，按规则名查表，找不到 → null。
        internal static string DescribeByKey(string key)
        {
            // Expects the gear name wrapped in exactly five characters on each side; a
            // 20-character key yields its middle 10 characters. A key of exactly 10 characters
            // gives an empty name and returns null. A shorter key makes Substring throw, and this
            // method does not catch it.
            string name = key.Substring(5, key.Length - 10);
            if (name.Length == 0) return null;
            // Builds the case-insensitive name table on first use; later rule changes would not
            // reach it.
            if (_byName == null)
            {
                _byName = new System.Collections.Generic.Dictionary<string, GearRule>(System.StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < Rules.Count; i++)
                    for (int j = 0; j < Rules[i].Names.Length; j++)
                        _byName[Rules[i].Names[j]] = Rules[i];
            }
            GearRule r;
            // An unknown name returns null.
            if (!_byName.TryGetValue(name, out r)) return null;
            return DescOf(r);
        }
        // 描述：静态 ModDesc 或动态 DescFunc
        internal static string DescOf(GearRule r)
        {
            // A DescFunc, when set, wins over ModDesc and runs on every call, so tooltip numbers
            // follow the current config values.
            if (r.DescFunc == null) return r.ModDesc;
            return r.DescFunc();
        }

        internal static void OnEquipped(Item item)
        {
            // Runs from the EquipAt postfix, after the item has been equipped. The owner is read
            // defensively; without an owner or without a matching rule nothing is registered,
            // though the Diag output still prints.
            Character owner = null;
            try { owner = item.owner; } catch { }

            var rule = Match(item);
            if (Diag != null && Diag.Value) PrintDiag(item, owner, rule);
            if (rule == null || owner == null) return;

            // The ledger receives the whole rule. The switches are refreshed at once instead of
            // waiting for the next SlowTick.
            GearBuffLedger.Attach(item, owner, rule);
            RefreshWeaponArmed();
            // SylphidsWingMod.Tick runs once right after equipping. Its error key is separate from
            // SlowTick's "SylphidsWingAir", so a failure here is reported on its own.
            try { SylphidsWingMod.Tick(); } catch (Exception e) { TickError("SylphidsWing.Equip", e); }
        }

        // 各补丁的"持有才工作"开关。装备时调用，并由每秒巡检兜底刷新。
        internal static void RefreshWeaponArmed()
        {
            // 斩魂者
            try { Patch_SoulKiller_SwingDamage.Armed = GearBuffLedger.CountOf("SoulKiller") > 0; }
            catch (Exception e) { TickError("Armed.SoulKiller", e); }
            // 金鬓双刃剑
            try { Patch_GoldenMane_SlashDamage.Armed = GearBuffLedger.CountOf("GoldenManeRapier") > 0; }
            catch (Exception e) { TickError("Armed.GoldenMane", e); }
            // 暗鸦君主的羽毛
            try { RavenStorm.Armed = GearBuffLedger.CountOf("RavenLordsFeather") > 0; }
            catch (Exception e) { TickError("Armed.RavenStorm", e); }
            // 灭绝硬币
            try { CoinOfExtinctionMod.HoldsCoin = GearBuffLedger.CountOf("CoinOfExtinction") > 0; }
            catch (Exception e) { TickError("Armed.Coin", e); }
            // 盛开的刀刃碎片
            try { Patch_ApplyStatus_Run.Armed = PlayerHoldsPrefab("HorribleBladeShards_2"); }
            catch (Exception e) { TickError("Armed.ApplyStatus", e); }
            // 恐怖的刀刃碎片
            try { Patch_Shard_WoundChance.Armed = PlayerHoldsPrefab("HorribleBladeShards"); }
            catch (Exception e) { TickError("Armed.ShardBind", e); }
            // 奇迹之杯
            try { Patch_MiracleGrail_ApplyTwice.Armed = PlayerHoldsPrefab("MiracleGrail"); }
            catch (Exception e) { TickError("Armed.Grail", e); }
            // 兽王鬃毛
            try { Patch_ManeOfBeastKing.Armed = PlayerHoldsPrefab("ManeOfBeastKing"); }
            catch (Exception e) { TickError("Armed.Beast", e); }
        }

        // ---------------- 库存快照 ----------------

        // 重建玩家库存的装备 prefab 名集合
        internal static void RebuildInventorySnapshot()
        {
            // Clears first, so a failed rebuild leaves an empty set together with
            // _invSnapshotReady false.
            _invPrefabs.Clear();
            try
            {
                // The player character comes from Patch_ManeOfBeastKing._player; until it is set,
                // the snapshot stays not ready.
                var p = Patch_ManeOfBeastKing._player;
                if (p == null || p.playerComponents == null) { _invSnapshotReady = false; return; }
                var inv = p.playerComponents.inventory;
                var cont = inv == null ? null : inv.item;
                if (cont == null || cont.items == null) { _invSnapshotReady = false; return; }
                var l = cont.items;
                for (int k = 0; k < l.Count; k++)
                {
                    var it = l[k];
                    if (it == null) continue;
                    string n; try { n = it.name; } catch { continue; }
                    if (string.IsNullOrEmpty(n)) continue;
                    // Keeps the text before the first '(' unless '(' is the first character. For
                    // example, "MiracleGrail(Clone)" is stored as "MiracleGrail", while a name
                    // starting with '(' is stored whole.
                    int paren = n.IndexOf('(');
                    if (paren > 0) n = n.Substring(0, paren);      // 剥 "(Clone)" 等后缀
                    _invPrefabs.Add(n);
                }
                _invSnapshotReady = true;
            }
            catch { _invSnapshotReady = false; }
        }

        // 玩家是否持有该 prefab：先查台账，再查快照；快照未就绪时直接扫库存
        internal static bool PlayerHoldsPrefab(string prefabName)
        {
            // Checks three sources in order: a nonzero ledger count, then the snapshot if the last
            // rebuild succeeded, then a live inventory scan. While the snapshot is ready its
            // answer is final, even if the inventory has changed since the rebuild.
            if (GearBuffLedger.CountOf(prefabName) > 0) return true;
            if (_invSnapshotReady) return _invPrefabs.Contains(prefabName);
            try
            {
                var p = Patch_ManeOfBeastKing._player;
                if (p == null || p.playerComponents == null) return false;
                var inv = p.playerComponents.inventory;
                var cont = inv == null ? null : inv.item;
                if (cont == null || cont.items == null) return false;
                var l = cont.items;
                // The live scan accepts a name equal to prefabName, or prefabName followed
                // directly by '('. For "HorribleBladeShards", "HorribleBladeShards(Clone)" matches
                // but "HorribleBladeShards_2(Clone)" does not, because the next character is '_'.
                // The comparison is ordinal and case-sensitive.
                int nlen = prefabName.Length;
                for (int k = 0; k < l.Count; k++)
                {
                    var it = l[k];
                    if (it == null) continue;
                    string n; try { n = it.name; } catch { continue; }
                    if (n == null || n.Length < nlen) continue;
                    if (string.CompareOrdinal(n, 0, prefabName, 0, nlen) != 0) continue;
                    if (n.Length == nlen || n[nlen] == '(') return true;  // 精确名或带 "(Clone)" 类后缀；排除同前缀的其他名字
                }
            }
            catch { }
            return false;
        }

        // 玩家当前库存里第一件匹配该 prefab 的装备(未找到 null)
        internal static Item FindHeldPrefab(string prefabName)
        {
            // Uses the same name rule as PlayerHoldsPrefab's live scan, but always on the live
            // inventory, ignoring the ledger and the snapshot. Returns the first match in
            // inventory order, or null.
            try
            {
                var p = Patch_ManeOfBeastKing._player;
                if (p == null || p.playerComponents == null) return null;
                var inv = p.playerComponents.inventory;
                var cont = inv == null ? null : inv.item;
                if (cont == null || cont.items == null) return null;
                var l = cont.items;
                int nlen = prefabName.Length;
                for (int k = 0; k < l.Count; k++)
                {
                    var it = l[k];
                    if (it == null) continue;
                    string n; try { n = it.name; } catch { continue; }
                    if (n == null || n.Length < nlen) continue;
                    if (string.CompareOrdinal(n, 0, prefabName, 0, nlen) != 0) continue;
                    if (n.Length == nlen || n[nlen] == '(') return it;  // 同 PlayerHoldsPrefab 判定
                }
            }
            catch { }
            return null;
        }

        // 玩家当前库存里所有匹配该 prefab 的装备(与 FindHeldPrefab 同判定)
        internal static void FindAllHeldPrefabs(string prefabName, System.Collections.Generic.List<Item> result)
        {
            // A null list is ignored. Otherwise the list is cleared first, so it holds only this
            // call's matches, and a null or empty name leaves it empty.
            if (result == null) return;
            result.Clear();
            if (string.IsNullOrEmpty(prefabName)) return;
            try
            {
                var p = Patch_ManeOfBeastKing._player;
                if (p == null || p.playerComponents == null) return;
                var inv = p.playerComponents.inventory;
                var cont = inv == null ? null : inv.item;
                if (cont == null || cont.items == null) return;
                var l = cont.items;
                int nlen = prefabName.Length;
                for (int k = 0; k < l.Count; k++)
                {
                    var it = l[k];
                    if (it == null) continue;
                    string n; try { n = it.name; } catch { continue; }
                    if (n == null || n.Length < nlen) continue;
                    if (string.CompareOrdinal(n, 0, prefabName, 0, nlen) != 0) continue;
                    if (n.Length == nlen || n[nlen] == '(') result.Add(it);
                }
            }
            catch { }
        }

        private static GearRule Match(Item item)
        {
            GearRule cached;
            // A cached result, null included, is returned without matching again; only SlowTick's
            // cleanup empties this cache.
            if (_matchCache.TryGetValue(item, out cached)) return cached;

            GearRule found = null;
            try
            {
                // 优先用 prefab 的 name
                string prefabName = item.name;
                if (!string.IsNullOrEmpty(prefabName))
                {
                    // The prefab name is compared, ignoring case, against every Names entry, and
                    // the first rule in table order wins. The whole name must equal a rule name.
                    string key = prefabName.ToLowerInvariant();
                    for (int i = 0; i < Rules.Count && found == null; i++)
                        foreach (var name in Rules[i].Names)
                            if (string.Equals(name, key, StringComparison.OrdinalIgnoreCase)) { found = Rules[i]; break; }
                }
                // 兜底用显示名
                if (found == null)
                {
                    // Runs only when no prefab name matched. The display name must equal a
                    // DisplayNames entry exactly (ordinal and case-sensitive); that is why some
                    // rules list several spellings.
                    string disp = item.displayName;
                    if (!string.IsNullOrEmpty(disp))
                        for (int i = 0; i < Rules.Count; i++)
                            if (Array.IndexOf(Rules[i].DisplayNames, disp) >= 0) { found = Rules[i]; break; }
                }
            }
            catch (Exception e) { D.Err("装备匹配异常: " + e.Message); }

            // The result is cached even when it is null or an exception cut the search short, so
            // such an item is not matched again until the cache is cleared.
            _matchCache[item] = found;
            return found;
        }

        // 装备诊断：打印名称、刻印、stat 与 attacher 组件类型
        private static void PrintDiag(Item item, Character owner, GearRule rule)
        {
            // Diagnostic dump on equip: names, matched rule, both keywords, each built-in stat
            // with its category and kind names, and the runtime types in the attacher's
            // _components array. Each read is guarded on its own, so a failing read skips only its
            // own line.
            try
            {
                string dn;
                try { dn = item.displayName; } catch { dn = "<err>"; }
                D.Line("[DIAG] 装备  prefab=" + item.name + "  显示名=" + dn + "  命中=" + (rule != null ? rule.Names[0] : "无") + "  owner=" + (owner != null ? "有" : "无"));

                try { D.Line("[DIAG]   keyword1=" + item.keyword1 + "  keyword2=" + item.keyword2); } catch { }

                Values s = null;
                try { s = item.stat; } catch { }
                if (s != null)
                {
                    var vals = s.values;
                    if (vals != null)
                        for (int i = 0; i < vals.Length; i++)
                        {
                            var v = vals[i];
                            string cat = "?", kind = "?";
                            // Category.names and Kind.names are indexed with the raw indices; an
                            // index out of range leaves "?".
                            try { cat = Category.names[v.categoryIndex]; } catch { }
                            try { kind = Kind.names[v.kindIndex]; } catch { }
                            D.Line("[DIAG]   stat[" + i + "] " + cat + " / " + kind + " = " + v.value);
                        }
                }

                // attacher 组件类型
                try
                {
                    // If the attacher field is not resolved yet, this method resolves it itself
                    // and takes _components from the attacher's runtime type. Otherwise it uses
                    // the cached fields.
                    if (_attacherField == null)
                    {
                        _attacherField = AccessTools.Field(typeof(Item), "_abilityAttacher");
                        if (_attacherField != null) { var att0 = _attacherField.GetValue(item); if (att0 != null) _attacherComponents = AccessTools.Field(att0.GetType(), "_components"); }
                    }
                    if (_attacherField != null && _attacherComponents != null)
                    {
                        var att = _attacherField.GetValue(item);
                        // Only an Array value of _components is listed; any other collection
                        // prints nothing.
                        Array arr = att == null ? null : _attacherComponents.GetValue(att) as Array;
                        if (arr != null)
                            for (int i = 0; i < arr.Length; i++)
                            {
                                var comp = arr.GetValue(i);
                                if (comp != null) D.Line("[DIAG]   attacher[" + i + "] " + comp.GetType().FullName);
                            }
                    }
                }
                catch { }
            }
            catch (Exception e) { D.Err("PrintDiag 异常: " + e.Message); }
        }

        // 取某装备 Item 的 _abilityAttacher 承载容器 GameObject
        internal static GameObject GetContainerGO(Item item)
        {
            // Returns the attacher's _container value when it is a GameObject. Returns null when
            // the attacher field or its value is missing, or when no _container field exists.
            EnsureAttacherFields();
            if (_attacherField == null) return null;
            object attacher = _attacherField.GetValue(item);
            if (attacher == null) return null;
            FieldInfo cFi = null;
            for (System.Type t = attacher.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                cFi = t.GetField("_container", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (cFi != null) break;
            }
            return (cFi == null ? null : cFi.GetValue(attacher)) as GameObject;
        }
    }
}
