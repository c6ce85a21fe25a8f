/*
 * Gives upgrades whose name contains Weakling a fixed set of four speed stats, and separately
 * keeps a skill-only damage bonus on the player while such an upgrade is held. Prefix, patched
 * before UpgradeObject.Attach, replaces every ability field named _stat of type Values with a
 * fresh four-entry Values from Want. Each Tick call checks the current player's upgrade inventory
 * against one cached ModifyDamage: it adds that ability when a Weakling is held and the bonus is
 * not attached, and removes it when there is no player or no Weakling. EnsureAbility builds the
 * ModifyDamage once by reflection, with a skill-only motion mask, an attack-type mask that
 * excludes index 0, and infinite duration. Release keeps that object for reuse.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Characters;
using Characters.Abilities;
using static Characters.Damage;
using Characters.Gear.Upgrades;
using Characters.Player;
using static Characters.Stat;
using HarmonyLib;
using Level;
using Services;
using Singletons;
using UnityEngine;

namespace ZalmeZo
{
    /// <summary>
    /// 改造·怯懦者（Weakling）：
    ///   ① 技能施放速度 +150%（SkillAttackSpeed PercentPoint 1.5）
    ///   ② 普攻攻速 -80%（BasicAttackSpeed PercentPoint -0.8）
    ///   ③ 技能冷却速度 +150%（SkillCooldownSpeed PercentPoint 1.5）
    ///   ④ 集中精神速度 +1000%（ChargingSpeed PercentPoint 10）
    /// 技能伤害 +50% 由玩家身上的运行时 ModifyDamage 提供（见 Tick），持有怯懦者期间一直挂着。
    ///
    /// 安装方式：Prefix 加在 UpgradeObject::Attach 上，每次 Attach 前都把带 _stat 的能力整体换成目标 Values。
    /// </summary>
    internal static class UpgradeWeaklingMod
    {
        internal const string CooldownText = "150%";
        internal const string ChargeText = "1000%";
        internal const string CastText = "150%";
        internal const string BasicPenaltyText = "80%";
        internal const string SkillDamageText = "50%";
        /// <summary>
        /// Written as the runtime ModifyDamage's _damagePercent (cast to float). SkillDamageText
        /// shows it as a 50% increase.
        /// </summary>
        internal const double SkillDamagePercent = 1.5;

        private static bool _logged;
        private static int _err;

        // 运行时挂件
        private static ModifyDamage _ability;
        /// <summary>
        /// _inst is what adding _ability to _owner's ability collection returned. Tick treats the
        /// bonus as live only while _owner is the current player and _inst reports attached.
        /// </summary>
        private static IAbilityInstance _inst;
        private static Character _owner;

        // 运行时挂件用到的字段（惰性缓存）
        private static FieldInfo _fDmgPercent;
        /// <summary>
        /// _fLoopEffect is optional. A missing required field makes EnsureAbility throw, and Tick
        /// catches and reports that.
        /// </summary>
        private static FieldInfo _fAtkTypes;
        private static FieldInfo _fDmgTypes;
        private static FieldInfo _fDuration;
        private static FieldInfo _fLoopEffect;
        /// <summary>
        /// _bindLogged reports only the first successful attach. _berr caps Tick and Release error
        /// reports at three combined.
        /// </summary>
        private static bool _bindLogged;
        private static int _berr;

        internal static void Install(Harmony h)
        {
            try
            {
                var mAttach = AccessTools.Method(typeof(UpgradeObject), "Attach", new[] { typeof(Character) });
                var pre = typeof(UpgradeWeaklingMod).GetMethod("Prefix", BindingFlags.Static | BindingFlags.NonPublic);
                // Only the method and the prefix are required here, because the _stat fields are
                // found per ability at attach time.
                if (mAttach == null || pre == null)
                {
                    D.Err("[WEAK] 缺件 —— 怯懦者改造未安装（m=" + (mAttach != null) + ", pre=" + (pre != null) + "）");
                    return;
                }
                h.Patch(mAttach, prefix: new HarmonyMethod(pre));
                D.Line("[PATCHED] UpgradeObject::Attach —— 怯懦者：追加 技能冷却 +150% / 集中精神速度 +1000%"
                    + "（技能伤害 +50% 由运行时 ModifyDamage 独立乘区承担）");
            }
            catch (Exception e) { D.Err("[WEAK] 安装失败：" + e); }
        }

        /// <summary>怯懦者应有的四条 Values（普攻 -80 原样保留）。</summary>
        private static Values Want()
        {
            // A new Values is built on each call, so every rewritten ability gets its own instance
            // instead of sharing one.
            return new Values(new Value[] {
                new Value(Category.PercentPoint, Kind.SkillAttackSpeed, 1.5),      // +150
                new Value(Category.PercentPoint, Kind.BasicAttackSpeed, -0.8),     // -80 原样
                new Value(Category.PercentPoint, Kind.SkillCooldownSpeed, 1.5),    // +150
                new Value(Category.PercentPoint, Kind.ChargingSpeed, 10.0) });     // +1000
        }

        /// <summary>
        /// Attach 前把怯懦者（名里含 Weakling）身上每个 Values 型 _stat 整体换成「目标 Values」，其它能力一概不碰：
        ///   SkillAttackSpeed PP +150 · BasicAttackSpeed PP -80 · SkillCooldownSpeed PP +150 · ChargingSpeed PP +1000。
        /// </summary>
        private static void Prefix(UpgradeObject __instance)
        {
            try
            {
                if (__instance == null) return;
                string name = __instance.name;
                // Same ordinal, case-sensitive substring test that HasWeakling uses, so the
                // upgrades rewritten here are the ones that trigger the runtime bonus.
                if (string.IsNullOrEmpty(name) || name.IndexOf("Weakling", StringComparison.Ordinal) < 0) return;

                int n = 0;
                AbilityComponent[] ahs = __instance.GetComponentsInChildren<AbilityComponent>(true);
                for (int i = 0; i < ahs.Length; i++)
                {
                    if (ahs[i] == null) continue;
                    IAbility ab = ahs[i].ability;
                    if (ab == null) continue;
                    // 反射取 _stat 字段，是 Values 就整份换掉，不碰其余能力
                    FieldInfo f = ab.GetType().GetField("_stat", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (f == null || f.FieldType != typeof(Values)) continue;
                    // The whole field is replaced, so any entries the upgrade had beyond these
                    // four are dropped.
                    f.SetValue(ab, Want());
                    n++;
                }

                // 技能伤害 +50% 由运行时 ModifyDamage（独立乘区，见 Tick）负责
                if (n > 0)
                {
                    if (!_logged)
                    {
                        _logged = true;
                        D.Line("[WEAK] 怯懦者已改造：技能施放 +150% / 普攻 -80%（原样保留）+ 技能冷却 +150% / 集中精神速度 +1000%，"
                            + "共写入 " + n + " 个 StatBonus；技能伤害 +50% 由运行时 ModifyDamage（独立乘区）提供");
                    }
                }
                else if (n == 0 && _err++ < 1)
                    D.Err("[WEAK] 没找到带 _stat 的能力 —— 怯懦者改造可能未生效");
            }
            catch (Exception ex)
            {
                if (_err++ < 3) D.Err("[WEAK] Prefix 异常：" + ex.Message);
            }
        }

        // ---------- 玩家身上的运行时挂件 ----------

        /// <summary>
        /// 玩家持有怯懦者且挂件在线则什么都不做；持有但不在线就补挂；不持有就摘掉。
        /// </summary>
        internal static void Tick()
        {
            try
            {
                Character c = CurrentPlayer();
                bool has = HasWeakling(c);
                if (c == null || !has)
                {
                    // 没有玩家或没有怯懦者 → 摘掉运行时挂件
                    Release();
                    return;
                }
                // While the same player still carries an attached bonus, Tick does nothing. A
                // different player object or a detached instance falls through to a fresh add.
                if (_owner == c && _inst != null && _inst.attached) return;

                // Releasing first takes the single shared _ability off any previous owner before
                // it is added to this one.
                Release();
                EnsureAbility();
                // Release has already cleared _owner and _inst, so the next Tick repeats the whole
                // attempt.
                if (c.ability == null) return;   // 玩家还没建好，下次再来
                _inst = c.ability.Add(_ability);
                _owner = c;
                if (!_bindLogged && _inst != null && _inst.attached)
                {
                    _bindLogged = true;
                    D.Line("[WEAK] 技能伤害独立乘区已挂载：percentMultiplier ×" + SkillDamagePercent.ToString("0.##") + "（仅 MotionType.Skill，仿绝对法则）");
                }
            }
            catch (Exception ex)
            {
                if (_berr++ < 3) D.Err("[WEAK] Tick 异常：" + ex.Message);
            }
        }

        /// <summary>
        /// Removal errors are reported but do not stop the reset: _inst and _owner are cleared
        /// either way, so the next Tick tries a fresh add.
        /// </summary>
        private static void Release()
        {
            try
            {
                if (_owner != null && _owner.ability != null && _ability != null)
                    _owner.ability.Remove(_ability);
            }
            catch (Exception ex) { if (_berr++ < 3) D.Err("[WEAK] Release 异常：" + ex.Message); }
            _inst = null;
            _owner = null;
            // _ability 留着复用，始终只有这一个实例
        }

        /// <summary>构造运行时用的 ModifyDamage。</summary>
        private static void EnsureAbility()
        {
            // The ability is built at most once. If a required field is missing, the throw happens
            // before _ability is assigned, so every later Tick tries again and fails again, with
            // reports capped by _berr.
            if (_ability != null) return;
            Type t = typeof(ModifyDamage);
            if (_fDmgPercent == null) _fDmgPercent = t.GetField("_damagePercent", BindingFlags.Instance | BindingFlags.NonPublic);
            if (_fAtkTypes == null) _fAtkTypes = t.GetField("_attackTypes", BindingFlags.Instance | BindingFlags.NonPublic);
            if (_fDmgTypes == null) _fDmgTypes = t.GetField("_damageTypes", BindingFlags.Instance | BindingFlags.NonPublic);
            if (_fDuration == null) _fDuration = typeof(Ability).GetField("_duration", BindingFlags.Instance | BindingFlags.NonPublic);
            if (_fLoopEffect == null) _fLoopEffect = typeof(Ability).GetField("_loopEffect", BindingFlags.Instance | BindingFlags.NonPublic);
            if (_fDmgPercent == null || _fAtkTypes == null || _fDmgTypes == null || _fDuration == null)
                throw new MissingFieldException("ModifyDamage 字段缺失（dmg=" + (_fDmgPercent != null) + ", atk=" + (_fAtkTypes != null)
                    + ", dt=" + (_fDmgTypes != null) + ", dur=" + (_fDuration != null) + "）");

            // Infinite _duration keeps the ability on the character until Release removes it
            // explicitly.
            ModifyDamage md = new ModifyDamage();
            _fDmgPercent.SetValue(md, (float)SkillDamagePercent);
            // 仅 MotionType.Skill（EnumArray 为 bool 数组，下标即值）
            _fAtkTypes.SetValue(md, SkillMotionMask());
            // 除 None 外全部放行
            _fDmgTypes.SetValue(md, AllButNoneMask());
            // 永不摘除（整局生效）
            _fDuration.SetValue(md, float.PositiveInfinity);
            // 不要循环特效
            if (_fLoopEffect != null) _fLoopEffect.SetValue(md, null);
            _ability = md;
        }

        // ---------- 枚举类型掩码 ----------
        private static MotionTypeBoolArray SkillMotionMask()
        {
            // The array has one slot per enum member and is indexed by the member's integer value,
            // which matches slot positions when the values run from 0 without gaps. For example,
            // with three members and Skill = 1, the result is [false, true, false].
            bool[] mask = new bool[Enum.GetValues(typeof(Characters.Damage.MotionType)).Length];
            // 仅技能
            mask[(int)Characters.Damage.MotionType.Skill] = true;
            return FillMask(new MotionTypeBoolArray(), typeof(MotionTypeBoolArray), mask);
        }

        private static AttackTypeBoolArray AllButNoneMask()
        {
            Array all = Enum.GetValues(typeof(Characters.Damage.AttackType));
            // 跳过 0（None），其余全 true
            bool[] mask = new bool[all.Length];
            // Index 0 stays false. With five attack types, for example, the mask is [false, true,
            // true, true, true].
            for (int i = 1; i < all.Length; i++) mask[i] = true;
            return FillMask(new AttackTypeBoolArray(), typeof(AttackTypeBoolArray), mask);
        }

        /// <summary>
        /// Writes the bool array straight into the backing _array field. t is passed apart from arr
        /// and names the type whose hierarchy is searched for that field.
        /// </summary>
        private static T FillMask<T>(T arr, Type t, bool[] mask) where T : class
        {
            FieldInfo af = FindArrayField(t);
            if (af == null) throw new MissingFieldException("EnumArray._array 未找到：" + t.Name);
            af.SetValue(arr, mask);
            return arr;
        }

        // 逐层向上找到声明 _array 的类型并取该字段
        private static FieldInfo FindArrayField(Type t)
        {
            // DeclaredOnly on each level in turn finds a private _array declared on a base class,
            // which a plain GetField on the derived type would not return.
            while (t != null && t != typeof(object))
            {
                FieldInfo f = t.GetField("_array", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (f != null) return f;
                t = t.BaseType;
            }
            return null;
        }

        // ---------- 工具 ----------
        private static bool HasWeakling(Character c)
        {
            // Any matching upgrade in the inventory counts. An empty or null upgrades list means
            // no Weakling.
            if (c == null || c.playerComponents == null) return false;
            UpgradeInventory inv = c.playerComponents.inventory.upgrade;
            if (inv == null || inv.upgrades == null) return false;
            for (int i = 0; i < inv.upgrades.Count; i++)
            {
                UpgradeObject u = inv.upgrades[i];
                if (u == null) continue;
                string n = u.name;
                if (!string.IsNullOrEmpty(n) && n.IndexOf("Weakling", StringComparison.Ordinal) >= 0) return true;
            }
            return false;
        }

        private static Character CurrentPlayer()
        {
            try
            {
                // Any exception on the way to the level manager yields null, which Tick treats as
                // "no player" and answers by releasing the bonus.
                Service s = Singleton<Service>.Instance;
                LevelManager lm = s != null ? s.levelManager : null;
                return lm != null ? lm.player : null;
            }
            catch { return null; }
        }
    }
}
