using System;
using System.Collections.Generic;
using Characters;
using Characters.Abilities;
using Characters.Abilities.CharacterStat;
using Characters.Gear.Items;
using UnityEngine;

namespace ZalmeZo
{
    /// <summary>
    /// 建筑师的胸甲（规则 ArchitectsBreastplate 已把护盾改为持续到被打破，并清空原版 stat）：
    ///   · 被命中（health.onTookDamage）后 5 秒内 物理攻击力 +90%：自建 StatBonus 交给 character.ability.Add，引擎计时；
    ///   · 技能护盾未破时再用技能不再获得：每帧看住胸甲自己的 Shield，护盾还在时被重新补满就改回原值。
    /// </summary>
    internal static class ArchitectBreastplateMod
    {
        private const string Prefab = "ArchitectsBreastplate";
        internal const float DurationSec = 5f;
        internal const float AttackBoost = 0.9f;

        private static Character _owner;     // 已订阅 onTookDamage 的玩家
        private static bool _holds;
        private static float _until;         // 加成窗口结束时间（Time.time）
        private static StatBonus _buff;
        /// <summary>
        /// The breastplates' own Shield abilities, each with the amount it held last frame.
        /// </summary>
        private static readonly Dictionary<Shield, double> _shields = new Dictionary<Shield, double>();
        private static readonly List<Item> _held = new List<Item>();
        private static int _log;
        private static int _err;

        internal static void Init(Item item)
        {
            try
            {
                // Set without checking the inventory. The next once-a-second check corrects it.
                _holds = true;
                int n = BindShields(item);
                D.Line("[ARCHITECT] 已装备建筑师的胸甲 → 技能护盾持续到被打破（未破不再获得；护盾 " + n + " 个）；被命中后 " + DurationSec.ToString("0") + " 秒 物理攻击力 +" + (AttackBoost * 100f).ToString("0") + "%");
                var p = Patch_ManeOfBeastKing._player;
                if (p != null) Bind(p);
            }
            catch (Exception e) { D.Err("ArchitectBreastplateMod.Init 异常: " + e.Message); }
        }

        /// <summary>
        /// Starts at 1 so the first frame checks the equipment at once.
        /// </summary>
        private static float _acc = 1f;

        internal static void FrameUpdate(float dt)
        {
            try
            {
                // ① 窗口结束
                if (_until > 0f && Time.time >= _until)
                {
                    _until = 0f;
                    if (_log++ < 10) D.Line("[ARCHITECT] 被命中加成结束（" + DurationSec.ToString("0") + "s）");
                }

                // ② 每帧：护盾未破时不再补满
                if (_holds) GuardShields();

                // ③ 每秒检查一次持有
                _acc += dt;
                if (_acc < 1f) return;
                _acc = 0f;
                Character p = Patch_ManeOfBeastKing._player;
                _holds = GearMod.PlayerHoldsPrefab(Prefab);
                if (!_holds || p == null)
                {
                    Unbind();
                    _shields.Clear();
                    return;
                }
                Bind(p);
                // The shields are bound again from the items held now, so a dropped breastplate's
                // shield is no longer guarded.
                GearMod.FindAllHeldPrefabs(Prefab, _held);
                var keep = new Dictionary<Shield, double>();
                for (int i = 0; i < _held.Count; i++)
                    foreach (Shield s in ShieldsOf(_held[i]))
                    {
                        double last;
                        keep[s] = _shields.TryGetValue(s, out last) ? last : 0;
                    }
                _shields.Clear();
                foreach (var kv in keep) _shields[kv.Key] = kv.Value;
            }
            catch (Exception e) { if (_err++ < 3) D.Err("[ARCHITECT] FrameUpdate 异常：" + e.Message); }
        }

        /// <summary>关掉 MOD 时摘除：加成、订阅、护盾看守。</summary>
        internal static void ForceDetach()
        {
            _until = 0f; _holds = false;
            Character p = _owner != null ? _owner : Patch_ManeOfBeastKing._player;
            Unbind();
            _shields.Clear();
            if (_buff != null && p != null && p.ability != null)
            {
                try { p.ability.Remove(_buff); }
                catch { }
            }
        }

        // ================== 护盾 ==================

        private static int BindShields(Item item)
        {
            int n = 0;
            foreach (Shield s in ShieldsOf(item))
            {
                if (!_shields.ContainsKey(s)) _shields[s] = 0;
                n++;
            }
            return n;
        }

        private static List<Shield> ShieldsOf(Item item)
        {
            var list = new List<Shield>();
            if (item == null) return list;
            AbilityComponent[] comps = item.GetComponentsInChildren<AbilityComponent>(true);
            for (int i = 0; i < comps.Length; i++)
            {
                Shield s = comps[i] != null ? comps[i].ability as Shield : null;
                if (s != null) list.Add(s);
            }
            return list;
        }

        /// <summary>
        /// A shield that still held at the last look (last frame or last hit) and has grown since
        /// was given again by a skill: it goes back to what it held. With guard false the amounts
        /// are only recorded.
        /// </summary>
        private static void GuardShields(bool guard = true)
        {
            Character p = Patch_ManeOfBeastKing._player;
            if (p == null || p.ability == null || p.health == null || _shields.Count == 0) return;
            foreach (Shield s in new List<Shield>(_shields.Keys))
            {
                IAbilityInstance inst = p.ability.GetInstance(s);
                double now = inst != null ? p.health.GetShield(inst) : 0;
                double last = _shields[s];
                if (guard && last > 0 && now > last)
                {
                    p.health.SetShield(inst, last);
                    if (_log++ < 10) D.Line("[ARCHITECT] 护盾未破（剩 " + last.ToString("0.#") + "）→ 本次技能不再获得护盾");
                    now = last;
                }
                _shields[s] = now;
            }
        }

        // ================== 订阅 / 加成 ==================

        private static void Bind(Character p)
        {
            if (ReferenceEquals(p, _owner)) return;
            Unbind();
            if (p == null || p.health == null) return;
            p.health.onTookDamage += OnTookDamage;
            _owner = p;
        }

        private static void Unbind()
        {
            if (_owner != null && _owner.health != null)
            {
                try { _owner.health.onTookDamage -= OnTookDamage; }
                catch { }
            }
            _owner = null;
        }

        private static void OnTookDamage(in Damage originalDamage, in Damage tookDamage, double damageDealt)
        {
            try
            {
                if (!_holds) return;
                Character p = _owner;
                if (p == null || p.ability == null) return;
                // The hit has already taken from the shield: that is what it holds now.
                GuardShields(false);
                // Each hit restarts a full 5-second window; windows never stack.
                _until = Time.time + DurationSec;
                if (_buff == null)
                {
                    // Percent multiplier 1 + 0.9 = 1.9, that is 90% more physical attack.
                    _buff = new StatBonus(new Stat.Values(new Stat.Value(Stat.Category.Percent, Stat.Kind.PhysicalAttackDamage, 1d + AttackBoost)));
                    _buff.duration = DurationSec;
                }
                p.ability.Add(_buff);
                IAbilityInstance ins = p.ability.GetInstance(_buff);
                if (ins != null) ins.remainTime = DurationSec;
                if (_log++ < 10) D.Line("[ARCHITECT] 被命中 → " + DurationSec.ToString("0") + " 秒内 物理攻击力 +" + (AttackBoost * 100f).ToString("0") + "%");
            }
            catch (Exception e) { if (_err++ < 3) D.Err("[ARCHITECT] 受击触发异常：" + e.Message); }
        }
    }
}
