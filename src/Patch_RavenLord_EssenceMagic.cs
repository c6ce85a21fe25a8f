using System;
using System.Reflection;
using Characters;
using Characters.Gear.Quintessences;
using Characters.Operations.Summon;
using HarmonyLib;
using UnityEngine;

namespace ZalmeZo
{
    /// <summary>
    /// 暗鸦君主精华：每只存活的乌鸦士兵魔攻 +10%；吸收乌鸦后 12 秒内每吸收一只再 +20%；
    /// 吸收后到精华冷却结束前不再召唤新乌鸦；同时携带暗鸦君主的羽毛时，羽毛触发替换额外召唤
    /// 1 只乌鸦士兵（存活 20 秒，两项增幅都计入）。钩子在 PATCH_TROLL.cs。
    /// </summary>
    internal static class Patch_RavenLord_EssenceMagic
    {
        private const string EssenceName = "RavenLord";
        private const double PerLiving = 0.10;
        private const double PerAbsorbed = 0.20;
        private const float AbsorbSeconds = 12f;
        private const float FeatherCrowSeconds = 20f;
        private const float ScanInterval = 0.25f;

        private static FieldInfo _fDespawnMinion, _fSummonMinion;

        // 魔攻加成：挂在 _owner 上的 Percent 乘子（无加成时为 null）
        private static Character _owner;
        private static Stat.Values _buff;
        private static double _mult = 1.0;
        private static float _nextScan;

        // 最近一次吸收：只数与截止时刻（游戏时间）
        private static int _absorbed;
        private static float _absorbUntil;

        // 吸收后为 true，直到精华冷却结束；_essence 是最近使用的暗鸦君主精华。
        private static bool _blocked;
        private static Quintessence _essence;

        // 乌鸦原型缓存（按精华）
        private static Quintessence _protoOf;
        private static Minion _proto;

        /// <summary>
        /// Every frame for the player (Character.Update prefix), rescanning every 0.25 s: with the
        /// Raven Lord essence carried, magic attack x(1 + 0.1 per living crow + 0.2 per crow
        /// absorbed in the last 12 s); without it, no bonus.
        /// </summary>
        internal static void Tick(Character p)
        {
            try
            {
                float now = Time.unscaledTime;
                if (now < _nextScan) return;
                _nextScan = now + ScanInterval;

                if (!ReferenceEquals(_owner, p)) { SetBonus(null, 1.0, 0, 0); _owner = p; }
                int living = 0, absorbed = 0;
                Quintessence q = EssenceOf(p);
                if (q != null)
                {
                    Minion proto = CrowOf(q);
                    if (proto != null) living = CountCrows(proto);
                    if (Time.time < _absorbUntil) absorbed = _absorbed;
                }
                double mult = 1.0 + PerLiving * living + PerAbsorbed * absorbed;
                if (mult == _mult) return;
                SetBonus(p, mult, living, absorbed);
            }
            catch (Exception e) { if (D.Once("raven_tick_err")) D.Err("[RAVEN] Tick 异常: " + e.Message); }
        }

        /// <summary>The crow kind a Raven Lord essence's DespawnMinions takes off (null for any other).</summary>
        internal static Minion KeyPrefabOf(DespawnMinions op)
        {
            if (op == null || !IsRaven(op.GetComponentInParent<Quintessence>())) return null;
            if (_fDespawnMinion == null) _fDespawnMinion = AccessTools.Field(typeof(DespawnMinions), "_minion");
            return _fDespawnMinion == null ? null : _fDespawnMinion.GetValue(op) as Minion;
        }

        /// <summary>The crow a Raven Lord essence's SummonMinion puts out (null for any other).</summary>
        internal static Minion MinionOf(SummonMinion op)
        {
            if (op == null || !IsRaven(op.GetComponentInParent<Quintessence>())) return null;
            if (_fSummonMinion == null) _fSummonMinion = AccessTools.Field(typeof(SummonMinion), "_minion");
            GameObject go = _fSummonMinion == null ? null : _fSummonMinion.GetValue(op) as GameObject;
            return go == null ? null : go.GetComponent<Minion>();
        }

        /// <summary>
        /// Before the crows are taken off: the living crows are the absorbed count, worth +20%
        /// each for 12 s, and no new crows come until the essence cooldown ends. Absorbing none
        /// does nothing.
        /// </summary>
        internal static void OnAbsorb(Character owner, Minion proto)
        {
            if (owner == null || proto == null) return;
            int n = CountCrows(proto);
            if (n <= 0) return;
            _absorbed = n;
            _absorbUntil = Time.time + AbsorbSeconds;
            _blocked = true;
            _nextScan = 0f;
            D.Line("[RAVEN] 吸收乌鸦 " + n + " 只 → " + AbsorbSeconds.ToString("0") + " 秒内魔攻再 +" + (n * PerAbsorbed * 100).ToString("0")
                + "%；精华冷却结束前不再召唤新乌鸦");
        }

        /// <summary>Remembers the Raven Lord essence just used: its cooldown ends the block.</summary>
        internal static void OnEssenceUse(Quintessence q)
        {
            if (!IsRaven(q)) return;
            _essence = q;
            _nextScan = 0f;
        }

        /// <summary>
        /// True while a crow summon must not happen: after an absorb, until the essence's
        /// cooldown ends (the block is then lifted). Only crows (proto not null) of the player.
        /// </summary>
        internal static bool SummonBlocked(Minion proto, Character owner)
        {
            if (proto == null || !_blocked) return false;
            if (owner == null || owner.playerComponents == null) return false;
            Quintessence q = _essence != null ? _essence : EssenceOf(owner);
            bool cooling = false;
            try { cooling = q != null && q.cooldown != null && !q.cooldown.canUse; } catch { }
            if (!cooling)
            {
                _blocked = false;
                D.Line("[RAVEN] 精华冷却结束 → 恢复召唤乌鸦");
                return false;
            }
            if (D.Allow("raven_blocked", 3, 10000)) D.Line("[RAVEN] 吸收后精华冷却中 → 不召唤新乌鸦");
            return true;
        }

        /// <summary>
        /// A Raven Lord's Feather swap (its vortex spawned): with the essence carried and crows
        /// not blocked, one more crow comes out at the player and lives 20 s.
        /// </summary>
        internal static void OnFeatherSwap()
        {
            try
            {
                Character p = Patch_ManeOfBeastKing._player;
                if (p == null) return;
                Quintessence q = EssenceOf(p);
                if (q == null) return;
                Minion proto = CrowOf(q);
                if (proto == null)
                {
                    if (D.Once("raven_no_crow")) D.Warn("[RAVEN] 精华下找不到乌鸦原型（SummonMinion._minion）→ 羽毛替换不召唤");
                    return;
                }
                if (SummonBlocked(proto, p)) return;
                GameObject crow = UnityEngine.Object.Instantiate(proto.gameObject, p.transform.position, Quaternion.identity);
                UnityEngine.Object.Destroy(crow, FeatherCrowSeconds);
                _nextScan = 0f;
                if (D.Allow("raven_feather", 5, 10000)) D.Line("[RAVEN] 羽毛替换 → 额外召唤 1 只乌鸦士兵（存活 " + FeatherCrowSeconds.ToString("0") + " 秒）");
            }
            catch (Exception e) { if (D.Once("raven_feather_err")) D.Err("[RAVEN] 羽毛召唤异常: " + e.Message); }
        }

        // 替换魔攻乘子：先摘旧的，乘子大于 1 才挂新的。
        private static void SetBonus(Character p, double mult, int living, int absorbed)
        {
            if (_buff != null && _owner != null && _owner.stat != null) _owner.stat.DetachValues(_buff);
            _buff = null;
            _mult = mult;
            if (p == null || p.stat == null || mult <= 1.0) return;
            _buff = new Stat.Values(new Stat.Value(Stat.Category.Percent, Stat.Kind.MagicAttackDamage, mult));
            p.stat.AttachValues(_buff);
            if (D.Allow("raven_bonus", 5, 10000))
                D.Line("[RAVEN] 魔攻 x" + mult.ToString("0.##") + "（存活乌鸦 " + living + "，吸收 " + absorbed + "）");
        }

        // 玩家携带的暗鸦君主精华（没有则 null）
        private static Quintessence EssenceOf(Character p)
        {
            if (p == null || p.playerComponents == null || p.playerComponents.inventory == null) return null;
            var qi = p.playerComponents.inventory.quintessence;
            if (qi == null || qi.items == null) return null;
            for (int i = 0; i < qi.items.Count; i++)
                if (IsRaven(qi.items[i])) return qi.items[i];
            return null;
        }

        // "RavenLord" 本名或 "RavenLord(Clone)" 之类的实例名
        private static bool IsRaven(Quintessence q)
        {
            if (q == null) return false;
            string n = q.name;
            return n != null && n.StartsWith(EssenceName, StringComparison.Ordinal)
                && (n.Length == EssenceName.Length || n[EssenceName.Length] == '(');
        }

        // 精华下第一个 SummonMinion 召出的乌鸦
        private static Minion CrowOf(Quintessence q)
        {
            if (ReferenceEquals(q, _protoOf) && _proto != null) return _proto;
            _protoOf = q;
            _proto = null;
            SummonMinion[] ops = q.GetComponentsInChildren<SummonMinion>(true);
            for (int i = 0; i < ops.Length && _proto == null; i++) _proto = MinionOf(ops[i]);
            return _proto;
        }

        // 场上与原型同名（含 "(Clone)" 后缀）的乌鸦数
        private static int CountCrows(Minion proto)
        {
            string key = proto.name;
            int n = 0;
            Minion[] all = UnityEngine.Object.FindObjectsOfType<Minion>();
            for (int i = 0; i < all.Length; i++)
                if (all[i] != null && all[i].name.StartsWith(key, StringComparison.Ordinal)) n++;
            return n;
        }
    }
}
