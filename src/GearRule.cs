/*
 * Data holder for one entry of GearMod's rule table. It holds how an item is recognised, its
 * tooltip text, the stat buff and reflected field writes to apply, and the flags that choose which
 * module Init runs. Members left unset skip their step: null maps and false flags do nothing.
 */
using System;
using System.Collections.Generic;
using Characters.Gear.Synergy.Inscriptions;
using Characters;

namespace ZalmeZo
{
    // 规则定义
    internal sealed class GearRule
    {
        // 名字
        internal string[] Names;          // 道具内部名称

        // 展示名
        internal string[] DisplayNames;

        // 描述
        internal string ModDesc;         // 固定描述
        internal System.Func<string> DescFunc; // 运行时拼接描述

        internal Func<Stat.Values> MakeBuff;
        internal Dictionary<string, object> FieldOverrides;
        /// <summary>
        /// Keys are "TypeName.field.path", where "*" matches any type; a "#nz" suffix writes only
        /// fields that are currently nonzero.
        /// </summary>
        internal Dictionary<string, object> AbilityFieldOverrides;
        internal Dictionary<string, object> OperationFieldOverrides;
        internal Dictionary<string, object> TriggerFieldOverrides;
        internal Dictionary<string, object> ItemFieldOverrides;   // Item
        internal bool ClearStat;
        internal bool BibleMod;
        internal bool ManaProbe;
        internal bool PrideMod;            // 傲慢之冠
        internal bool InscriptionMod;  // 铭文
        internal Inscription.Key InscriptionKey;
        internal string InscriptionName;
        internal Stat.Kind InscriptionStatKind;
        internal bool RavenProbe;         // 辉光风暴探针

        internal bool BoneOfSpeedMod;
        internal bool PrismMod;
        internal bool SylphidsWingMod;
        internal bool GlacierBreakerMod;
        internal bool ChestOfFlamesMod;
        internal bool LughLightSpiritMod;
        internal bool DesairSpiritPowerMod;
        internal bool CursedLiveEmbersMod;
        internal bool DespairAndPainMod; // 绝望与痛苦
        internal bool WarriorsArmorMod; // 战士的甲胄
        internal bool CoinOfExtinctionMod;
        internal bool DecadenceSwordMod;
        /// <summary>
        /// Inscription key values. A pair applies only when both From and To are nonzero.
        /// </summary>
        internal int KeywordSwapFrom;     // 关键词替换
        internal int KeywordSwapTo;
        internal int KeywordSwapFrom2;    // 第2组替换
        internal int KeywordSwapTo2;
        internal bool MaskMod;
        internal double GoldBonus;        // 金币增幅
        internal bool ArchitectMod;
    }
}
