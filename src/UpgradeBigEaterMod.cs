/*
 * Turns the BigEater upgrade into a stack counter. Harmony patches strip its shield and healing
 * stats when it attaches, zero the healing of orbs the player picks up while it is equipped, and
 * add stacks for orbs and looted buffs. One Stat.Values object attached to the player converts the
 * count into max health, size, attack damage and damage taken. FrameUpdate keeps that object, the
 * buff icon and the Q size toggle in step every frame. The count lives in static fields and is
 * written to an integer key in the platform data on LevelManager.Save; LoadFromSave clears it so
 * it is polled back, and OnNewRun zeroes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using Characters;
using Characters.Abilities;
using Characters.Abilities.Upgrades;
using Characters.Gear.Upgrades;
using Data;
using HarmonyLib;
using Level;
using Services;
using Singletons;
using UnityEngine;

namespace ZalmeZo
{
    /// <summary>
    /// 大胃王（BigEater）改造。
    ///
    /// 原效果「溢出治疗量转为护盾」与「治疗量 -35 %」取消。装备大胃王时，拾取恢复宝珠不回复，
    ///   改为层数 +1（吃食粮 +2），层数上限 30。
    /// 前 20 层：每层生命上限 +10（= +200 生命上限）、体型 +5 %（= +100 %）。
    /// 20 层之后：每层攻击伤害 +2 %、受伤伤害 −2 %（30 层时各 20 %）。
    ///
    /// 无大厅状态读写 API → 持久化走平台数据 key（<see cref="SaveKey"/>），由 LevelManager.Save 后缀写入、
    /// LoadFromSave 后缀清空后重新读回；新一局（OnNewRun）清零。
    ///
    /// 实现：
    /// - 伪造 Stat.Values 挂到角色 stat（共 4 个 Value：生命上限 +10×min20、体型 +5 %×min20、
    ///   AttackDamage +2 %×(层−20)、TakingDamage ×(1−2 %×(层−20))）。
    /// - Glutton 的 _shieldRatio / _maxShieldAmount 置 0，不再生成护盾。
    /// - Q 开 / 关体型加成。
    /// </summary>
    internal static class UpgradeBigEaterMod
    {
        /// <summary>
        /// Flat health per stack, multiplied by HpStacks, so 20 stacks give 10 × 20 = +200.
        /// </summary>
        internal const double MaxHpPerOrb = 10d;
        /// <summary>
        /// MaxHpText is pasted into the install log lines and does not follow MaxHpPerOrb
        /// automatically.
        /// </summary>
        internal const string MaxHpText = "10";
        internal const int MaxHpStacks = 20;           // = +200 生命上限（固定数值，非百分比）
        internal const string MaxHpStacksText = "20";
        /// <summary>
        /// Goes into a PercentPoint CharacterSize value as 0.05 × min(stacks, 20); at 20 stacks
        /// that is 1.0, which the log formulas show as size ×2.
        /// </summary>
        internal const double SizePerOrb = 0.05;       // 每层 +5 %，20 层封顶 = +100 %
        internal const int MaxSizeStacks = 20;         // 超过 20 层体型不再涨
        /// <summary>
        /// Hard cap for AddStacks and for values read back from the save; stacks 21 to 30 only feed
        /// the damage values.
        /// </summary>
        internal const int MaxStacks = 30;
        internal const string MaxStacksText = "30";
        internal const string MaxSizeStacksText = "20";
        internal const string SizeText = "5";
        internal const string SizeCapText = "100";
        /// <summary>
        /// Applied only to stacks above MaxHpStacks: at 30 stacks, over = 10, so attack damage gets
        /// +0.2 and taking damage is multiplied by 0.8.
        /// </summary>
        internal const double DmgPerOrb = 0.02;        // 攻击中伤害 + 受伤伤害 都是每层 2 %
        internal const string DmgText = "2";
        /// <summary>
        /// Stacks added per AbilityBuff loot, versus 1 per healing orb.
        /// </summary>
        internal const int FoodStacks = 2;

        /// <summary>
        /// Private-field handles resolved in Install; Install stops entirely if _fShieldRatio or
        /// _fHealAmount is missing, while _fMaxShield and _fPurchHealAmount are checked where used.
        /// </summary>
        private static FieldInfo _fShieldRatio;
        private static FieldInfo _fMaxShield;
        private static FieldInfo _fHealAmount;
        private static FieldInfo _fPurchHealAmount;   // Level.PurchasablePotion::_healAmount
        /// <summary>
        /// Current count, kept within 0..MaxStacks by AddStacks and PollFromSave; every effect
        /// value is derived from it.
        /// </summary>
        private static int _stacks;          // 内存层数（权威值写平台数据 SaveKey）
        /// <summary>
        /// Count last pushed by Sync; -1 makes FrameUpdate's mismatch check call Sync on the next
        /// equipped frame.
        /// </summary>
        private static int _applied = -1;
        /// <summary>
        /// Character the Stat.Values in _values are attached to; Detach clears both together, and
        /// Sync rebuilds when either is missing or the player object changed.
        /// </summary>
        private static Character _owner;
        private static Stat.Values _values;
        /// <summary>
        /// Null whenever no icon is known to be attached; SyncIcon replaces it when it is detached
        /// or belongs to another character.
        /// </summary>
        private static ModBigEaterIcon _iconAbility;   // 「大胃王 N 层」Buff 图标
        /// <summary>
        /// Guards LogMaxOnce and is reset wherever the stack count is reset, so the cap message can
        /// appear again.
        /// </summary>
        private static bool _maxLogged;
        // ---- 日志节流（关键事件只记一次） ----
        private static bool _logged;               // 「已生效」总结
        /// <summary>
        /// Shared by every catch block: errors are reported only while it is below 3, so after
        /// three failures anywhere in this class later ones are silent.
        /// </summary>
        private static int _err;
        /// <summary>
        /// Reset to 0 on every equipped frame, so only a continuous gap of at least 1 s clears the
        /// stacks.
        /// </summary>
        private static float _unequipped;     // 大胃王连续没被装备的真实秒数（>1 s 才清零 —— 装备瞬态容忍）
        private static bool _sizeOff;             // Q：true = 体型加成已关闭（只这一项）
        /// <summary>
        /// Compared with _stacks in OnGameSaved only to decide whether the save is worth a log
        /// line.
        /// </summary>
        private static int _savedStacks = -1;     // 内存层数中已经写进存档的那个值
        /// <summary>
        /// While false, FrameUpdate polls the save and OnGameSaved refuses to write, so a count not
        /// yet read back cannot be overwritten with 0.
        /// </summary>
        private static bool _loaded;        // 本局是不是已经按存档把层数读回来了
        private static bool _armed;              // 本局是不是装上过大胃王（见 FrameUpdate 与 OnNewRun）
        // 持久化：无大厅状态读写 API → 用平台数据 key 存
        private const string SaveKey = "Save/DM_BigEaterStacks";
        /// <summary>
        /// Name of an old per-config text file that OnNewRun deletes if it exists.
        /// </summary>
        private const string LegacyStateFile = "ZalmeZo.BigEater.txt";
        /// <summary>
        /// Reflection cache for the platform data chain, filled lazily by ResolvePlatformType and
        /// PlatformData because the platform objects may not exist yet.
        /// </summary>
        private static Type _pmType;
        private static UnityEngine.Object _pmCache;
        private static PropertyInfo _pPlatform;
        private static PropertyInfo _pData;
        private static MethodInfo _mGetInt;
        private static MethodInfo _mSetInt;

        // ---------- 安装 ----------

        internal static void Install(Harmony h)
        {
            // Each patch after the first is attempted on its own and only reported if missing; the
            // Attach patch and its two required fields are the one case that aborts the whole
            // install.
            try
            {
                _fShieldRatio = typeof(Glutton).GetField("_shieldRatio", BindingFlags.Instance | BindingFlags.NonPublic);
                _fMaxShield = typeof(Glutton).GetField("_maxShieldAmount", BindingFlags.Instance | BindingFlags.NonPublic);
                _fHealAmount = typeof(Potion).GetField("_healAmount", BindingFlags.Instance | BindingFlags.NonPublic);
                _fPurchHealAmount = typeof(PurchasablePotion).GetField("_healAmount", BindingFlags.Instance | BindingFlags.NonPublic);

                var attach = AccessTools.Method(typeof(UpgradeObject), "Attach", new[] { typeof(Character) });
                var prefix = typeof(UpgradeBigEaterMod).GetMethod("Prefix",
                    BindingFlags.Static | BindingFlags.NonPublic);
                if (attach == null || prefix == null || _fShieldRatio == null || _fHealAmount == null)
                {
                    D.Err("[BE] 缺件 —— 大胃王改造未安装（attach=" + (attach != null) + ", ratio=" + (_fShieldRatio != null)
                        + ", heal=" + (_fHealAmount != null) + "）");
                    return;
                }
                // As a prefix, the shield and stat changes are made on the upgrade's objects
                // before the original Attach runs.
                h.Patch(attach, prefix: new HarmonyMethod(prefix));
                D.Line("[PATCHED] UpgradeObject::Attach —— 大胃王：取消溢出转护盾 / 治疗量 -35%");

                var potionInteract = AccessTools.Method(typeof(Potion), "InteractWith", new[] { typeof(Character) });
                var potionPrefix = typeof(UpgradeBigEaterMod).GetMethod("PotionPrefix",
                    BindingFlags.Static | BindingFlags.NonPublic);
                var potionPostfix = typeof(UpgradeBigEaterMod).GetMethod("PotionPostfix",
                    BindingFlags.Static | BindingFlags.NonPublic);
                if (potionInteract != null && potionPrefix != null && potionPostfix != null)
                {
                    // The prefix passes __state to the postfix, so a stack is added only when the
                    // prefix actually zeroed the heal of that orb.
                    h.Patch(potionInteract,
                        prefix: new HarmonyMethod(potionPrefix),
                        postfix: new HarmonyMethod(potionPostfix));
                    D.Line("[PATCHED] Level.Potion::InteractWith —— 拾取恢复宝珠：不回复 + 生命上限 " + MaxHpText);
                }
                else
                {
                    D.Err("[BE] 找不到 Level.Potion::InteractWith —— 宝珠加生命上限不会生效");
                }

                // 商店 / 冒险家 NPC 卖的宝珠是另一个类：PurchasablePotion（继承 DroppedPurchasableReward，
                // 不继承 Potion），治疗用 _healAmount 字段
                var purchInteract = AccessTools.Method(typeof(PurchasablePotion), "InteractWith", new[] { typeof(Character) });
                var purchPrefix = typeof(UpgradeBigEaterMod).GetMethod("PurchPotionPrefix",
                    BindingFlags.Static | BindingFlags.NonPublic);
                var purchPostfix = typeof(UpgradeBigEaterMod).GetMethod("PurchPotionPostfix",
                    BindingFlags.Static | BindingFlags.NonPublic);
                if (purchInteract != null && purchPrefix != null && purchPostfix != null && _fPurchHealAmount != null)
                {
                    // Same prefix/postfix pairing as Potion, but against PurchasablePotion's own
                    // _healAmount field and its own price currency.
                    h.Patch(purchInteract,
                        prefix: new HarmonyMethod(purchPrefix),
                        postfix: new HarmonyMethod(purchPostfix));
                    D.Line("[PATCHED] Level.PurchasablePotion::InteractWith —— 商店 / 冒险家宝珠：不回复 + 生命上限 " + MaxHpText);
                }
                else
                {
                    D.Err("[BE] 找不到 Level.PurchasablePotion::InteractWith —— 商店 / 冒险家宝珠不会加生命上限");
                }

                // 食粮：走 AbilityBuff::Loot，不会触发 Level.Potion::InteractWith → 用 Postfix 补层
                var loot = AccessTools.Method(typeof(AbilityBuff), "Loot", new[] { typeof(Character) });
                var lootPostfix = typeof(UpgradeBigEaterMod).GetMethod("FoodLootPostfix",
                    BindingFlags.Static | BindingFlags.NonPublic);
                if (loot != null && lootPostfix != null)
                {
                    // Postfix only: the looted buff itself is left unchanged, and stacks are added
                    // after Loot returns.
                    h.Patch(loot, postfix: new HarmonyMethod(lootPostfix));
                    D.Line("[PATCHED] AbilityBuff::Loot —— 吃食粮：大胃王层数 +" + FoodStacks);
                }
                else
                {
                    D.Err("[BE] 找不到 AbilityBuff::Loot —— 吃食粮不会加层");
                }

                // 层数持久化 + 读档回退
                var save = AccessTools.Method(typeof(LevelManager), "Save", Type.EmptyTypes);
                var savePostfix = typeof(UpgradeBigEaterMod).GetMethod("OnGameSaved",
                    BindingFlags.Static | BindingFlags.NonPublic);
                if (save != null && savePostfix != null)
                {
                    // Writes the count alongside the game's own checkpoint save so both match on
                    // continue.
                    h.Patch(save, postfix: new HarmonyMethod(savePostfix));
                    D.Line("[PATCHED] Level.LevelManager::Save —— 大胃王层数随存档检查点推进");
                }
                else
                {
                    D.Err("[BE] 找不到 Level.LevelManager::Save —— 层数不会进存档");
                }

                var load = AccessTools.Method(typeof(LevelManager), "LoadFromSave", Type.EmptyTypes);
                var loadPostfix = typeof(UpgradeBigEaterMod).GetMethod("OnGameLoaded",
                    BindingFlags.Static | BindingFlags.NonPublic);
                if (load != null && loadPostfix != null)
                {
                    // Resets the count after the game reloads a save, so it is reread from the key
                    // instead of kept from memory.
                    h.Patch(load, postfix: new HarmonyMethod(loadPostfix));
                    D.Line("[PATCHED] Level.LevelManager::LoadFromSave —— 大胃王层数回退到检查点");
                }
                else
                {
                    D.Err("[BE] 找不到 Level.LevelManager::LoadFromSave —— 继续游戏不会回读");
                }
            }
            catch (Exception e) { D.Err("[BE] 安装失败：" + e); }
        }

        // ---------- 补丁 ----------

        private static void Prefix(UpgradeObject __instance)
        {
            try
            {
                if (__instance == null) return;
                string n = __instance.name;
                // Runs on every UpgradeObject.Attach, so anything whose GameObject name does not
                // contain "BigEater" returns untouched.
                if (string.IsNullOrEmpty(n) || n.IndexOf("BigEater", StringComparison.Ordinal) < 0) return;
                int gluttons = 0, cleared = 0;
                // The true argument includes inactive children, so abilities on disabled child
                // objects are stripped as well.
                foreach (AbilityComponent ac in __instance.GetComponentsInChildren<AbilityComponent>(true))
                {
                    if (ac == null) continue;
                    var a = ac.ability;
                    if (a == null) continue;
                    var g = a as Glutton;
                    if (g != null)
                    {
                        // A Glutton with ratio and cap at 0 produces no overflow shield; it skips
                        // the Stat.Values scan below.
                        _fShieldRatio.SetValue(g, 0);
                        if (_fMaxShield != null) _fMaxShield.SetValue(g, 0);
                        gluttons++;
                        continue;
                    }
                    // 其它能力：清空名为 _stat / _statValues 的 Stat.Values（治疗量 -35% 作废）
                    foreach (var f in a.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    {
                        if (f.FieldType != typeof(Stat.Values)) continue;
                        if (f.Name != "_stat" && f.Name != "_statValues") continue;
                        f.SetValue(a, new Stat.Values());
                        cleared++;
                    }
                }
                if (!_logged)
                {
                    _logged = true;
                    if (gluttons > 0 || cleared > 0)
                    {
                        D.Line("[BE] 大胃王已改造：Glutton " + gluttons + " 个（溢出护盾上限归 0）、清空 " + cleared + " 个 Stat.Values（治疗量 -35% 作废）→"
                            + " 改为拾取宝珠 +" + MaxHpText + " 生命上限");
                    }
                    else
                    {
                        D.Err("[BE] 没找到 Glutton / Stat.Values —— 原效果可能没被关掉");
                    }
                }
            }
            catch (Exception e)
            {
                if (_err++ < 3) D.Err("[BE] Prefix 异常：" + e.Message);
            }
        }

        // 拾取恢复宝珠：玩家装备大胃王且付得起价格时，把治疗量置 0，拾取后层数 +1
        private static bool PotionPrefix(Potion __instance, Character character, out bool __state)
        {
            // Harmony hands this out value to PotionPostfix; starting false means any early return
            // or exception yields no stack.
            __state = false;
            try
            {
                if (__instance == null || character == null) return true;
                var p = PlayerOrNull();
                // Orbs picked up by any other character, or when no player exists, heal normally.
                if (p == null || !object.ReferenceEquals(character, p)) return true;
                if (!Equipped(p)) return true;                               // 没配大胃王：原样拾取
                // 付不起价格 → 不处理
                if (!GameData.Currency.gold.Has(((DroppedGear)__instance).price)) return true;
                // Only the heal amount changes; the method returns true, so the original
                // InteractWith still runs with a zero heal.
                _fHealAmount.SetValue(__instance, 0);
                __state = true;                                              // 本次拾取的治疗量已置 0
            }
            catch (Exception e)
            {
                if (_err++ < 3) D.Err("[BE] PotionPrefix 异常：" + e.Message);
            }
            return true;
        }

        // 拾取后（治疗量已置 0）→ 层数 +1 + 同步生命上限 / 体型 / 图标
        private static void PotionPostfix(bool __state)
        {
            if (!__state) return;
            OnOrbConsumed("掉落 / 箱子");
        }

        // 商店 / 冒险家宝珠 —— PurchasablePotion 自己的 InteractWith（不继承 Potion）：
        // 与 Potion 同款处理，按该宝珠的价格货币检查是否付得起。
        private static bool PurchPotionPrefix(PurchasablePotion __instance, Character character, out bool __state)
        {
            __state = false;
            try
            {
                if (__instance == null || character == null) return true;
                var p = PlayerOrNull();
                if (p == null || !object.ReferenceEquals(character, p)) return true;
                if (!Equipped(p)) return true;
                // The currency is looked up by the orb's priceCurrency index, unlike Potion, which
                // always checks gold.
                if (!GameData.Currency.currencies[__instance.priceCurrency].Has(__instance.price)) return true;
                _fPurchHealAmount.SetValue(__instance, 0);
                __state = true;
            }
            catch (Exception e)
            {
                if (_err++ < 3) D.Err("[BE] PurchPotionPrefix 异常：" + e.Message);
            }
            return true;
        }

        private static void PurchPotionPostfix(bool __state)
        {
            if (!__state) return;
            OnOrbConsumed("商店 / 冒险家");
        }

        // 宝珠被装备中的大胃王吃掉（治疗量已置 0）：层数 +1 + 同步生命上限 / 体型 / 图标
        private static void OnOrbConsumed(string source)
        {
            // Every orb eaten adds exactly one stack, whichever patch detected it.
            AddStacks(1, "拾取恢复宝珠（" + source + "，不回复）");
        }

        // 大胃王吃食粮：+FoodStacks 层
        private static void FoodLootPostfix(AbilityBuff __instance, Character character)
        {
            // Counts any AbilityBuff.Loot by the player while BigEater is equipped; there is no
            // prefix, so the buff's own effect still applies.
            try
            {
                if (__instance == null || character == null) return;
                var p = PlayerOrNull();
                if (p == null || !object.ReferenceEquals(character, p)) return;
                if (!Equipped(p)) return;
                AddStacks(FoodStacks, "吃食粮（" + __instance.name + "）");
            }
            catch (Exception e)
            {
                if (_err++ < 3) D.Err("[BE] FoodLootPostfix 异常：" + e.Message);
            }
        }

        /// <summary>
        /// Clips the increment to the remaining room: at 29 stacks a +2 adds min(2, 30 − 29) = 1,
        /// giving 30; at 30 it adds nothing and logs the cap once.
        /// </summary>
        private static void AddStacks(int n, string source)
        {
            try
            {
                var p = PlayerOrNull();
                if (p == null) return;                                       // 没有玩家角色不加层
                // 封顶后不再加层（只记一次日志）
                if (_stacks >= MaxStacks) { LogMaxOnce(); return; }
                int added = Math.Min(n, MaxStacks - _stacks);
                _stacks += added;
                // After a live pickup the in-memory count is authoritative: polling stops and the
                // next LevelManager.Save may write it.
                _loaded = true;                                              // 拾取 / 食粮本身就是可靠读写
                Sync(p);                                                     // 即时生效
                // The log recomputes values Sync uses, ignoring the Q toggle: at 25 stacks it
                // prints health +200, size ×2, damage +10% / taking −10%.
                double cap = 1d + SizePerOrb * (double)Math.Min(_stacks, MaxSizeStacks);
                int over = Math.Max(0, _stacks - MaxHpStacks);
                D.Line("[BE] " + source + " → 层数 +" + added + "（共 " + _stacks + " 层）"
                    + "，生命上限 +" + (MaxHpPerOrb * HpStacks) + (_stacks > MaxHpStacks ? "（已封顶）" : "")
                    + "，体型 ×" + cap.ToString("0.###")
                    + (over > 0 ? "，增伤 +" + (DmgPerOrb * over * 100d).ToString("0.#") + "% / 减伤 " + (DmgPerOrb * over * 100d).ToString("0.#") + "%" : ""));
            }
            catch (Exception e)
            {
                if (_err++ < 3) D.Err("[BE] AddStacks 异常：" + e.Message);
            }
        }

        // ---------- 效果同步 ----------

        // 生命上限 / 体型 走前 20 层；攻击伤害 / 受伤伤害 在 20 层之后每层 ±2%
        private static int HpStacks
        {
            // Equals min(_stacks, MaxHpStacks), so health stops growing at 20 stacks while the
            // count keeps rising.
            get { return _stacks <= MaxHpStacks ? _stacks : MaxHpStacks; }
        }

        /// <summary>
        /// Maps the count to four stat values: at 25 stacks health +200, size 1.0 (0 if toggled
        /// off), attack damage 0.1 and taking damage 0.9. It then forces a stat recompute and
        /// pushes the new max health.
        /// </summary>
        private static void Sync(Character p)
        {
            if (p == null || p.stat == null || p.health == null) return;
            double size = _sizeOff ? 0d : SizePerOrb * (double)Math.Min(_stacks, MaxSizeStacks);
            int over = Math.Max(0, _stacks - MaxHpStacks);
            double dmg = DmgPerOrb * (double)over;                                            // 攻击伤害 +2 % / 层
            double taking = 1d - DmgPerOrb * (double)over;                                     // 受伤伤害 −2 % / 层（TakingDamage × (1 − 0.02×层)）
            // A new player object, or no attached values, means rebuilding: Detach first removes
            // the old values from the previous owner so they are never attached twice.
            if (!ReferenceEquals(_owner, p) || _values == null)
            {
                Detach();
                _values = new Stat.Values(new Stat.Value(Stat.Category.Constant, Stat.Kind.Health, MaxHpPerOrb * HpStacks),
                    new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.CharacterSize, size),
                    new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.AttackDamage, dmg),
                    new Stat.Value(Stat.Category.Percent, Stat.Kind.TakingDamage, taking));
                p.stat.AttachValues(_values);
                _owner = p;
            }
            else
            {
                // Editing in place relies on the index order matching the constructor above;
                // reordering one without the other mixes up the stats.
                var vs = _values.values;                                         // {Health, CharacterSize, AttackDamage, TakingDamage} 按挂载顺序
                vs[0].value = MaxHpPerOrb * HpStacks;
                vs[1].value = size;
                vs[2].value = dmg;
                vs[3].value = taking;
            }
            _applied = _stacks;
            p.stat.SetNeedUpdate();
            p.stat.Update();
            // Max health is copied from the freshly updated Final Health stat, so the
            // +10-per-stack change reaches the health component.
            p.health.SetMaximumHealth(p.stat.Get(Stat.Category.Final, Stat.Kind.Health));
            SyncIcon(p);
        }

        // Q：关 / 开体型加成（只这一项；生命上限 / 增伤 / 减伤继续生效）。
        private static void CheckSizeToggle(Character p)
        {
            try
            {
                // GetKeyDown is true only on the frame Q goes down, so holding Q toggles once.
                if (!Input.GetKeyDown(KeyCode.Q)) return;                          // 只认单独按下 Q（Shift+Q 放行：避免游戏内快捷键被吞）
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) return;
                // With zero stacks the toggle does nothing, so _sizeOff cannot flip while no size
                // bonus exists.
                if (p == null || p.stat == null || _stacks <= 0) return;           // 没吃宝珠就不响应
                _sizeOff = !_sizeOff;
                _applied = -1;
                Sync(p);
                try                                                              // 立刻落到角色身上
                {
                    // The scale is set directly from the recomputed Final CharacterSize so the
                    // change is visible at once; failures here are ignored and the stat change
                    // stands.
                    double k = p.stat.Get(Stat.Category.Final, Stat.Kind.CharacterSize);
                    p.transform.localScale = Vector3.one * (float)k;
                }
                catch { }
                double cap = 1d + (_sizeOff ? 0d : SizePerOrb * (double)Math.Min(_stacks, MaxSizeStacks));
                D.Line("[BE] Q → 体型加成" + (_sizeOff ? "已关闭 → 回到原体型 ×1" : "已恢复") + "（" + _stacks + " 层 → ×" + cap.ToString("0.##")
                    + "），生命上限 / 增伤 / 减伤不受影响");
            }
            catch (Exception e)
            {
                if (_err++ < 3) D.Err("[BE] Q 切换体型异常：" + e.Message);
            }
        }

        /// <summary>
        /// Called once per frame. While equipped it keeps effects, icon and save polling current.
        /// After at least 1 s unequipped, in a run where it was equipped, it clears stacks, icon
        /// and stat values.
        /// </summary>
        internal static void FrameUpdate()
        {
            try
            {
                var p = PlayerOrNull();
                if (p != null && Equipped(p))
                {
                    _unequipped = 0f;                                                // 装备中：未装备计时归零
                    _armed = true;                                                   // 记下：本局装上过大胃王 → 之后没装备就得清场
                    if (!_loaded) PollFromSave();                                    // 还没读回存档层数 → 每帧试读，读到即停
                    CheckSizeToggle(p);                                              // Q：关 / 开体型加成
                    // Sync runs only when something changed: a new player object, missing values,
                    // or a count that differs from the one last applied.
                    if (!ReferenceEquals(_owner, p) || _values == null || _applied != _stacks) Sync(p);
                    SyncIcon(p);                                                     // 角色换对象 / Buff 缺失 → 原地重建（见 SyncIcon）
                    return;
                }
                // Unscaled time advances even when Time.timeScale is 0, so the 1 s grace counts
                // real time.
                _unequipped += Time.unscaledDeltaTime;                               // 真实时间
                if (_unequipped < 1f) return;                                        // 装备瞬态（取下 + 穿回 / 跨场景竞态）不做清场
                if (!_armed) return;                                                 // 本局没装上过大胃王 → 不让存档里的层数被清零
                // Unity's equality also treats a destroyed character as null.
                if (_stacks == 0 && _owner == null) return;   // 本局从未生效过 → 不做任何事
                // 真正卸了：层数清零，图标、封顶旗标、读档锁与体型开关一并还原
                if (_stacks > 0) D.Line("[BE] 已丢弃「大胃王」→ 生命上限加成清零（原有 +" + (MaxHpPerOrb * HpStacks) + "）");
                // Clearing _stacks and then calling Detach removes the stat values from the last
                // owner; the next equipped frame rebuilds from zero.
                _stacks = 0; _applied = -1;                                          // Sync 会重建对象与图标
                // With _loaded left true, the next LevelManager.Save writes 0 to the key.
                _maxLogged = false; _sizeOff = false; _armed = false; _loaded = true;   // _loaded 保持 true：拾取之前不重试读档
                // If no player exists here, this only drops the icon reference.
                RevokeIcon(p);
                Detach();
            }
            catch (Exception e)
            {
                if (_err++ < 3) D.Err("[BE] FrameUpdate 异常：" + e.Message);
            }
        }

        // ---------- 层数持久化（平台数据 key） ----------

        private static void ResolvePlatformType()
        {
            // Looks the type up by full name across every loaded assembly and caches the first
            // hit; if none is found, the next call searches again.
            if (_pmType != null) return;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = asm.GetType("Platforms.PlatformManager", false);
                if (t != null) { _pmType = t; return; }
            }
        }

        // 返回平台实现的 data；游戏没就绪返回 null
        private static object PlatformData()
        {
            // Walks PlatformManager object → platform → data and caches each reflection handle. It
            // returns data only when both GetInt(string,int) and SetInt(string,int) exist, so
            // callers may invoke either without a null check.
            try
            {
                ResolvePlatformType();
                if (_pmType == null) return null;
                // _pmCache is a UnityEngine.Object, so a destroyed manager also compares equal to
                // null and triggers a fresh FindObjectOfType.
                if (_pmCache == null)
                {
                    _pmCache = UnityEngine.Object.FindObjectOfType(_pmType);      // 常驻单例
                    if (_pmCache == null) return null;
                    _pPlatform = _pmType.GetProperty("platform", BindingFlags.Instance | BindingFlags.Public);
                }
                if (_pPlatform == null) return null;
                object plat = _pPlatform.GetValue(_pmCache, null);
                if (plat == null) return null;
                // The data property is resolved once from the first platform object's runtime type
                // and reused afterwards.
                if (_pData == null) _pData = plat.GetType().GetProperty("data", BindingFlags.Instance | BindingFlags.Public);
                object data = _pData.GetValue(plat, null);
                if (data == null) return null;
                if (_mGetInt == null || _mSetInt == null)
                {
                    Type t = data.GetType();
                    _mGetInt = t.GetMethod("GetInt", new[] { typeof(string), typeof(int) });
                    _mSetInt = t.GetMethod("SetInt", new[] { typeof(string), typeof(int) });
                }
                return (_mGetInt != null && _mSetInt != null) ? data : null;
            }
            catch (Exception e) { if (_err++ < 3) D.Err("[BE] 取平台存档失败：" + e.Message); return null; }
        }

        // 读档回退：平台数据可能晚于本局装备就绪 → 每帧再试一次，读到即停
        private static void PollFromSave()
        {
            try
            {
                if (_loaded) return;
                if (PlayerOrNull() == null) return;
                object data = PlatformData();
                if (data == null) return;
                // Reads with fallback 0 and clamps to 0..30: a stored 45 becomes 30, a stored −3
                // becomes 0.
                int v = (int)_mGetInt.Invoke(data, new object[] { SaveKey, 0 });
                if (v < 0) v = 0;
                if (v > MaxStacks) v = MaxStacks;
                // Setting _applied to −1 makes the FrameUpdate check that follows in the same
                // frame run Sync with the restored count.
                _stacks = v; _applied = -1; _maxLogged = false; _loaded = true;
                _savedStacks = _stacks;
                D.Line("[BE] 读到存档检查点的大胃王层数 " + _stacks + " 层（生命上限 +" + (MaxHpPerOrb * HpStacks) + "）");
            }
            catch (Exception e) { if (_err++ < 3) D.Err("[BE] 读存档层数失败：" + e.Message); }
        }

        // 通用 Int 持久化入口（平台数据 key）
        internal static bool TryReadSavedInt(string key, out int val)
        {
            // Returns true with whatever GetInt yields for the key and fallback 0; returns false
            // only when the platform data is not reachable or the call throws.
            val = 0;
            try
            {
                object data = PlatformData();
                if (data == null || _mGetInt == null) return false;
                val = (int)_mGetInt.Invoke(data, new object[] { key, 0 });
                return true;
            }
            catch { return false; }
        }

        internal static void WriteSavedInt(string key, int val)
        {
            try
            {
                // Does nothing when the platform data is not ready, so such a write is simply
                // lost.
                object data = PlatformData();
                if (data == null || _mSetInt == null) return;
                _mSetInt.Invoke(data, new object[] { key, val });
            }
            catch { }
        }

        private static void WriteStacks()
        {
            try
            {
                object data = PlatformData();
                if (data == null) return;
                // _savedStacks is updated only after the invoke returns, so a throwing write
                // leaves it unchanged.
                _mSetInt.Invoke(data, new object[] { SaveKey, _stacks });
                _savedStacks = _stacks;
            }
            catch (Exception e) { if (_err++ < 3) D.Err("[BE] 写存档层数失败：" + e.Message); }
        }

        // LevelManager.Save —— 游戏已就绪时随检查点写层数
        private static void OnGameSaved()
        {
            try
            {
                if (!_loaded) return;                                            // 还没按存档读回 → 先不覆盖存档
                if (PlayerOrNull() == null) return;
                if (PlatformData() == null) return;
                // Computed before WriteStacks overwrites _savedStacks; the key is written on every
                // save, but a log line appears only when the value changed.
                bool changed = _stacks != _savedStacks;
                WriteStacks();
                if (changed) D.Line("[BE] 存档检查点 → 大胃王层数 " + _stacks + " 层（生命上限 +" + (MaxHpPerOrb * HpStacks) + "）");
            }
            catch (Exception e) { if (_err++ < 3) D.Err("[BE] 检查点写层数失败：" + e.Message); }
        }

        // LoadFromSave（继续游戏）→ 大胃王层数回退到存档里那个检查点，重新读取
        // 防止「进关吃宝珠 → 死 / 回城 → 继续游戏」把检查点之后的层数带进去
        private static void OnGameLoaded()
        {
            try
            {
                // Zeroing and clearing _loaded makes FrameUpdate poll the key again. The stat
                // values stay attached and are updated in place by the Sync that _applied = −1
                // triggers.
                _loaded = false; _stacks = 0; _applied = -1; _maxLogged = false;
                // Clearing _armed keeps the unequipped-clearing path from wiping the key's value
                // before BigEater is seen equipped again.
                _savedStacks = -1; _armed = false;
                D.Line("[BE] 读档重进 → 大胃王层数回退到存档检查点，重新读取");
            }
            catch (Exception e) { if (_err++ < 3) D.Err("[BE] 读档回退失败：" + e.Message); }
        }

        // ---------- 工具 ----------

        private static void Detach()
        {
            try
            {
                // The removal is attempted inside a try, and both fields are nulled regardless, so
                // the next Sync always attaches a fresh object.
                if (_owner != null && _owner.stat != null && _values != null) _owner.stat.DetachValues(_values);
            }
            catch { }
            _values = null;
            _owner = null;
        }

        // 新一局 → 大胃王层数清零
        internal static void OnNewRun()
        {
            try
            {
                if (_stacks > 0) D.Line("[BE] 新的一局 → 大胃王宝珠计数清零（上局 " + _stacks + " 颗）");
                // The icon reference is dropped here, so the next SyncIcon creates a new icon
                // instead of reusing one tied to the old run.
                _stacks = 0; _applied = -1; _maxLogged = false; _iconAbility = null;
                _armed = false;                                                  // 新一局必须重新装上大胃王才算数（清场判据用）
                _sizeOff = false;                                                // 新一局让体型加成回到开启状态
                // _loaded is set first because WriteStacks does not check it; the 0 reaches the
                // key only if the platform data is ready right now.
                _loaded = true; WriteStacks();                                   // 写 0，避免旧局计数进入新档
                try                                                              // 旧版留下的层数文件 → 顺手删
                {
                    string p = Path.Combine(Paths.ConfigPath, LegacyStateFile);
                    if (File.Exists(p)) File.Delete(p);
                }
                catch (Exception e) { if (_err++ < 3) D.Err("[BE] 删除旧层数文件失败：" + e.Message); }
                Detach();
            }
            catch (Exception e) { if (_err++ < 3) D.Err("[BE] OnNewRun 异常：" + e.Message); }
        }

        private static bool Equipped(Character p)
        {
            // Any missing link in player components, inventory or upgrade slot counts as not
            // equipped.
            if (p == null || p.playerComponents == null || p.playerComponents.inventory == null) return false;
            var inv = p.playerComponents.inventory.upgrade;
            if (inv == null) return false;
            var list = inv.upgrades;
            for (int i = 0; i < list.Count; i++)
            {
                var uo = list[i];
                if (uo == null || uo.name == null) continue;
                // A prefix match on the upgrade's name; the first hit returns true.
                if (uo.name.StartsWith("BigEater", StringComparison.Ordinal)) return true;
            }
            return false;
        }

        private static Character PlayerOrNull()
        {
            try
            {
                // Any missing service, level manager or player, or any exception while reading
                // them, yields null, which every patch treats as "do nothing".
                var sm = Singleton<Service>.Instance;
                var lm = sm != null ? sm.levelManager : null;
                return lm != null ? lm.player : null;
            }
            catch { return null; }
        }

        private static void LogMaxOnce()
        {
            // The values are computed from the constants, not from the current state: health +200,
            // size ×2, damage +20% / taking −20%.
            if (_maxLogged) return;
            _maxLogged = true;
            D.Line("[BE] 已达 " + MaxStacks + " 层上限（生命上限 +" + (MaxHpPerOrb * MaxHpStacks) + "、体型 ×"
                + (1d + SizePerOrb * MaxSizeStacks).ToString("0.##") + "、增伤 " + (DmgPerOrb * (MaxStacks - MaxHpStacks) * 100d).ToString("0.#") + "% / 减伤 "
                + (DmgPerOrb * (MaxStacks - MaxHpStacks) * 100d).ToString("0.#") + "%）→ 之后的宝珠仍会被吃掉、仍不回复体力，但不再加层");
        }

        // ---------- Buff 图标（角色装备大胃王就显示，跟随装备状态） ----------

        private static void SyncIcon(Character p)
        {
            try
            {
                // Runs every equipped frame. An icon still attached to this player is updated in
                // place; otherwise it is replaced.
                if (p == null || p.ability == null) return;
                Sprite ic = FindBigEaterIcon(p);
                if (_iconAbility != null && _iconAbility.IsAttached && object.ReferenceEquals(_iconAbility.Owner, p))
                {
                    _iconAbility.Set(ic, _stacks);
                    return;
                }
                // 图标没挂上或角色对象换了 → 摘掉旧的，原地重建；没挂上则下一帧重试
                if (_iconAbility != null)
                {
                    // Removal errors are ignored because the old icon may belong to a character
                    // that no longer exists.
                    try { p.ability.Remove(_iconAbility); } catch { }
                    _iconAbility = null;
                }
                var ab = new ModBigEaterIcon(p, ic);
                ab.Set(ic, _stacks);
                p.ability.Add(ab);
                // The reference is kept only if Add actually called Attach; otherwise _iconAbility
                // stays null and the next frame builds a fresh icon.
                if (ab.IsAttached) _iconAbility = ab;
                else D.Line("[BE] 图标没挂上（玩家当前不 active，下一帧再试）");
            }
            catch (Exception e) { if (_err++ < 3) D.Err("[BE] SyncIcon 异常：" + e.Message); }
        }

        private static void RevokeIcon(Character p)
        {
            // The field is cleared before Remove, so the reference is gone even if Remove throws.
            ModBigEaterIcon a = _iconAbility;
            _iconAbility = null;
            if (a == null) return;
            try { if (p != null && p.ability != null) p.ability.Remove(a); }
            catch { }
        }

        // 返回角色身上那件大胃王的图标 Sprite；找不到返回 null
        private static Sprite FindBigEaterIcon(Character p)
        {
            try
            {
                // Same inventory scan and name-prefix rule as Equipped, returning the matched
                // upgrade's icon, or null.
                if (p == null || p.playerComponents == null || p.playerComponents.inventory == null) return null;
                var inv = p.playerComponents.inventory.upgrade;
                if (inv == null) return null;
                var list = inv.upgrades;
                for (int i = 0; i < list.Count; i++)
                {
                    var uo = list[i];
                    if (uo == null || uo.name == null) continue;
                    if (uo.name.StartsWith("BigEater", StringComparison.Ordinal)) return uo.icon;
                }
            }
            catch { }
            return null;
        }

        // 「大胃王 N 层」Buff 图标：自身既是 IAbility 也是 IAbilityInstance，永不过期；
        // 层数为 0 时图标返回 null。
        internal sealed class ModBigEaterIcon : IAbility, IAbilityInstance
        {
            /// <summary>
            /// Fixed at construction; SyncIcon compares it with the current player to detect a
            /// swapped character object.
            /// </summary>
            private readonly Character _owner;
            private Sprite _icon;
            /// <summary>
            /// Flipped only by the Attach and Detach calls below, and read by SyncIcon through
            /// IsAttached.
            /// </summary>
            private bool _attached;
            private int _stacks;

            internal ModBigEaterIcon(Character owner, Sprite icon) { _owner = owner; _icon = icon; }

            internal bool IsAttached { get { return _attached; } }
            internal Character Owner { get { return _owner; } }

            /// <summary>
            /// A null sprite keeps the previous one, and a negative count is stored as 0, which
            /// hides the icon.
            /// </summary>
            internal void Set(Sprite icon, int stacks)
            {
                if (icon != null) _icon = icon;
                _stacks = stacks > 0 ? stacks : 0;
            }

            // ---- IAbility ----
            float IAbility.duration { get { return float.PositiveInfinity; } }
            int IAbility.iconPriority { get { return 90; } }
            bool IAbility.removeOnSwapWeapon { get { return false; } }
            void IAbility.Initialize() { }
            /// <summary>
            /// The same object serves as ability and instance for any owner; the argument is
            /// ignored.
            /// </summary>
            IAbilityInstance IAbility.CreateInstance(Character owner) { return this; }

            // ---- IAbilityInstance ----
            Character IAbilityInstance.owner { get { return _owner; } }
            IAbility IAbilityInstance.ability { get { return this; } }
            float IAbilityInstance.remainTime { get; set; }
            bool IAbilityInstance.attached { get { return _attached; } }
            float IAbilityInstance.iconFillAmount { get { return 0f; } }
            bool IAbilityInstance.iconFillInversed { get { return false; } }
            bool IAbilityInstance.iconFillFlipped { get { return false; } }
            /// <summary>
            /// The shown stack number is the count given to the last Set call.
            /// </summary>
            int IAbilityInstance.iconStacks { get { return _stacks; } }
            /// <summary>
            /// With infinite duration, no expiry and empty UpdateTime, the icon stays until
            /// SyncIcon or RevokeIcon removes it.
            /// </summary>
            bool IAbilityInstance.expired { get { return false; } }
            void IAbilityInstance.UpdateTime(float deltaTime) { }
            void IAbilityInstance.Refresh() { }
            Sprite IAbilityInstance.icon { get { return _stacks > 0 ? _icon : null; } }   // 0 层时不显示图标
            /// <summary>
            /// Attach and Detach only toggle the flag that SyncIcon uses to decide whether to
            /// rebuild.
            /// </summary>
            void IAbilityInstance.Attach() { _attached = true; }
            void IAbilityInstance.Detach() { _attached = false; }
        }
    }
}
