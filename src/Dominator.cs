/*
 * Applies the EvilSwordMan skull's three effects and tracks the player for other modules. Each
 * second, Tick finds the player, records whether the current or polymorph weapon is the skull, and
 * keeps the revive damage buff on that player. Revive stacks are stored per run seed in
 * PlayerPrefs: Load reads them lazily whenever the seed changes, and Save writes them after each
 * revive. Four nested Harmony patch classes find their targets by reflection and set the matching
 * Resolved flag. Polymorph attach and detach add and remove a critical chance buff, landed hits
 * apply Wound twice, and a completed revive adds a stack here and in DarkOmenStackMod.
 */
using System;
using System.Reflection;
using Characters;
using Characters.Abilities;
using Characters.Abilities.Weapons;
using Characters.Gear.Weapons;
using Characters.Player;
using Characters.WitchBonus;
using HarmonyLib;
using UnityEngine;

namespace ZalmeZo
{
    /// <summary>
    /// 支配者（EvilSwordMan）头骨：
    ///   1) 变身期间 暴击率 +20pp（PolymorphPassive.Instance 挂上时加，卸下时摘）；
    ///   2) 技能命中 → 创伤，并立刻再施加一次结算流血（每次施放对每个目标只一次，WoundCastGate 把关）；
    ///   3) 每复活 1 次 伤害 ×1.2，乘算叠加（1.2^n），层数按本局 seed 存入 PlayerPrefs。
    /// 另外提供各模块共用的玩家工具：CurrentWeapon / LastPlayer / GetRunSeed。
    /// 钩子都是 [HarmonyPatch] 类，由 Plugin.InstallAll 的特性循环挂上。
    /// </summary>
    internal static class Dominator
    {
        private const string WeaponName = "EvilSwordMan";
        private const string PrefKey = "ZalmeZo.Dominator.Revive";

        /// <summary>
        /// Each patch class's TargetMethod sets its flag to show whether its target was found.
        /// </summary>
        internal static bool OnAttachResolved;
        internal static bool OnDetachResolved;
        internal static bool TryAttackResolved;
        internal static bool ReviveOwnerResolved;

        /// <summary>
        /// Evaluated again on every read, unlike the flags above.
        /// </summary>
        internal static bool ReviveOnceResolved
        {
            get { return AccessTools.Method(typeof(ReviveOnce), "Revive") != null; }
        }

        internal static bool GetLocalizedStringResolved
        {
            get { return AccessTools.Method(typeof(GameResources.Localization), "GetLocalizedString", new Type[] { typeof(string) }) != null; }
        }

        /// <summary>最近一次看到的玩家角色（没有则 null）。</summary>
        internal static Character LastPlayer { get; private set; }

        /// <summary>这个玩家当前的武器是支配者。</summary>
        internal static bool LastPlayerWasDom { get; private set; }

        /// <summary>
        /// Crit buff and the player it is attached to. Replaced on every polymorph attach and
        /// cleared on the matching detach.
        /// </summary>
        private static Stat.Values _critBuff;
        private static Character _critOwner;
        /// <summary>
        /// Revive buff and its owner. _reviveBuffStacks is the count the buff was built from, which
        /// lets Tick tell when the buff is stale.
        /// </summary>
        private static Stat.Values _reviveBuff;
        private static Character _reviveOwner;
        private static int _reviveStacks;
        private static int _reviveBuffStacks;
        /// <summary>
        /// Seed the stacks were loaded for. It starts at int.MinValue, the same value GetRunSeed
        /// returns outside a run, so Load does nothing until a run seed appears.
        /// </summary>
        private static int _seed = int.MinValue;
        /// <summary>
        /// Built once by the Wound property on first use and reused for every hit.
        /// </summary>
        private static CharacterStatus.ApplyInfo _wound;
        private static int _woundLog;
        private static int _errLog;

        /// <summary>
        /// 当前武器（变身中取变身武器）；任何一环为空或抛异常都返回 null。
        /// </summary>
        internal static Weapon CurrentWeapon(Character c)
        {
            try
            {
                if (c == null) return null;
                PlayerComponents pc = c.playerComponents;
                if (pc == null || pc.inventory == null) return null;
                WeaponInventory wi = pc.inventory.weapon;
                // polymorphOrCurrent makes a polymorphed player report the polymorph weapon, which
                // is what IsDominator tests.
                return wi != null ? wi.polymorphOrCurrent : null;
            }
            catch { return null; }
        }

        /// <summary>本局随机种子；不在局内时返回 int.MinValue。</summary>
        internal static int GetRunSeed()
        {
            try { return Data.GameData.Save.instance.randomSeed; }
            catch { return int.MinValue; }
        }

        internal static int ReviveStackOf(Character c)
        {
            if (c == null || c.playerComponents == null) return 0;
            // Load runs first, so a seed change since the last call resets or restores the count
            // before it is returned.
            Load();
            return _reviveStacks;
        }

        /// <summary>复活一次：层数 +1，伤害倍率换成 1.2^n。</summary>
        internal static void OnRevive(Character c)
        {
            try
            {
                if (c == null || c.playerComponents == null) return;
                Load();
                // Loading before the increment keeps a count from another run from being bumped
                // and saved under this seed.
                _reviveStacks++;
                Save();
                ApplyRevive(c);
                // With ReviveDamagePercent at 1.2 and 3 stacks, the reported factor is 1.728.
                D.Line("[DOM] 复活 → " + _reviveStacks + " 层，伤害 x" + Math.Pow(Plugin.ReviveDamagePercent, _reviveStacks).ToString("0.###"));
            }
            catch (Exception e) { if (_errLog++ < 3) D.Err("[DOM] OnRevive 异常：" + e.Message); }
        }

        /// <summary>每秒：刷新 LastPlayer / 是否支配者，复活加成跟着玩家走（换角色、换局）。</summary>
        internal static void Tick()
        {
            try
            {
                Character p = FindPlayer();
                LastPlayer = p;
                LastPlayerWasDom = IsDominator(p);
                if (p == null) return;
                Load();
                // The buff is rebuilt only when the player object changed or the count differs
                // from the one it was built from, so an idle Tick does no stat work.
                if (!ReferenceEquals(_reviveOwner, p) || _reviveBuffStacks != _reviveStacks) ApplyRevive(p);
            }
            catch (Exception e) { GearMod.TickError("Dominator", e); }
        }

        /// <summary>每 20 秒一行心跳：玩家、武器、复活层数。</summary>
        internal static void Heartbeat()
        {
            Character p = LastPlayer;
            Weapon w = CurrentWeapon(p);
            D.Line("[DOM] ♥ 玩家=" + (p != null ? p.name : "无") + " 武器=" + (w != null ? w.name : "无")
                + " 支配者=" + (LastPlayerWasDom ? "是" : "否") + " 复活层数=" + _reviveStacks
                + " 变身暴击=" + (_critBuff != null ? "挂着" : "无"));
        }

        internal static bool TryCreateValues()
        {
            // Builds a throwaway crit value only to check that construction works; nothing is
            // attached.
            try { return new Stat.Values(new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.CriticalChance, Plugin.CriticalChancePercentPoint)) != null; }
            catch { return false; }
        }

        internal static bool TryCreateWound()
        {
            try { return Wound != null; }
            catch { return false; }
        }

        private static CharacterStatus.ApplyInfo Wound
        {
            get { return _wound ?? (_wound = new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Wound)); }
        }

        private static Character FindPlayer()
        {
            Character p = Patch_ManeOfBeastKing._player;
            // The cached player is used only if it has player components. Otherwise every
            // Character in the scene is scanned and the first of type Player wins.
            if (p != null && p.playerComponents != null) return p;
            Character[] all = UnityEngine.Object.FindObjectsOfType<Character>();
            for (int i = 0; i < all.Length; i++)
                if (all[i] != null && all[i].type == Character.Type.Player) return all[i];
            return null;
        }

        // The stack count belongs to the run: a new seed starts again from what PlayerPrefs holds
        // for it ("seed;stacks"), or 0.
        private static void Load()
        {
            int seed = GetRunSeed();
            if (seed == _seed) return;
            _seed = seed;
            // Stacks are zeroed before reading, so a missing key, a malformed string, another seed
            // or a count of 0 or less all leave 0. Stored "100;2" gives 2 under seed 100 and 0
            // under seed 101.
            _reviveStacks = 0;
            try
            {
                string[] parts = PlayerPrefs.GetString(PrefKey, string.Empty).Split(';');
                int oldSeed, st;
                if (parts.Length >= 2 && int.TryParse(parts[0], out oldSeed) && oldSeed == seed && int.TryParse(parts[1], out st) && st > 0)
                    _reviveStacks = st;
            }
            catch (Exception e) { if (D.Once("dom_pref_read")) D.Warn("[DOM] 读取复活层数失败: " + e.Message); }
        }

        private static void Save()
        {
            // One key holds one run, so saving under a new seed overwrites the previous run's
            // count.
            try { PlayerPrefs.SetString(PrefKey, _seed + ";" + _reviveStacks); PlayerPrefs.Save(); }
            catch (Exception e) { if (D.Once("dom_pref_write")) D.Warn("[DOM] 写入复活层数失败: " + e.Message); }
        }

        // One Percent AttackDamage value of 1.2^n; it is replaced when n or the player changes.
        private static void ApplyRevive(Character p)
        {
            // The old buff is detached from its own owner first, so a player change never leaves a
            // buff behind.
            if (_reviveOwner != null && _reviveBuff != null && _reviveOwner.stat != null)
                _reviveOwner.stat.DetachValues(_reviveBuff);
            _reviveBuff = null;
            // Owner and count are recorded even when no buff is built, so Tick stops retrying for
            // a player with 0 stacks.
            _reviveOwner = p;
            _reviveBuffStacks = _reviveStacks;
            if (p == null || p.stat == null || _reviveStacks <= 0) return;
            // A Percent AttackDamage value set to the full power: with ReviveDamagePercent at 1.2,
            // 2 stacks give 1.44.
            _reviveBuff = new Stat.Values(new Stat.Value(Stat.Category.Percent, Stat.Kind.AttackDamage, Math.Pow(Plugin.ReviveDamagePercent, _reviveStacks)));
            p.stat.AttachValues(_reviveBuff);
            p.stat.SetNeedUpdate();
        }

        private static bool IsDominator(Character c)
        {
            Weapon w = CurrentWeapon(c);
            // Ordinal StartsWith, so any weapon name that begins with EvilSwordMan counts,
            // whatever follows.
            return w != null && w.name.StartsWith(WeaponName, StringComparison.Ordinal);
        }

        // 1) 变身：支配者玩家挂上变身被动时加暴击率，卸下时摘。
        [HarmonyPatch]
        private static class Patch_Polymorph_OnAttach
        {
            private static MethodBase TargetMethod()
            {
                MethodInfo m = AccessTools.Method(typeof(PolymorphPassive.Instance), "OnAttach");
                OnAttachResolved = m != null;
                return m;
            }

            private static void Postfix(PolymorphPassive.Instance __instance)
            {
                try
                {
                    Character c = __instance.owner;
                    if (c == null || c.playerComponents == null || c.stat == null || !IsDominator(c)) return;
                    // A previous buff is detached from its own owner first, so repeated attaches
                    // never stack the crit bonus.
                    if (_critBuff != null && _critOwner != null && _critOwner.stat != null) _critOwner.stat.DetachValues(_critBuff);
                    _critBuff = new Stat.Values(new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.CriticalChance, Plugin.CriticalChancePercentPoint));
                    _critOwner = c;
                    c.stat.AttachValues(_critBuff);
                    c.stat.SetNeedUpdate();
                    D.Line("[DOM] 变身 → 暴击率 +" + (Plugin.CriticalChancePercentPoint * 100d).ToString("0") + "pp");
                }
                catch (Exception e) { if (_errLog++ < 3) D.Err("[DOM] 变身挂载异常：" + e.Message); }
            }
        }

        [HarmonyPatch]
        private static class Patch_Polymorph_OnDetach
        {
            private static MethodBase TargetMethod()
            {
                MethodInfo m = AccessTools.Method(typeof(PolymorphPassive.Instance), "OnDetach");
                OnDetachResolved = m != null;
                return m;
            }

            private static void Postfix(PolymorphPassive.Instance __instance)
            {
                try
                {
                    // Only the player that received the buff removes it; a detach on anyone else
                    // is ignored.
                    if (_critBuff == null || !ReferenceEquals(__instance.owner, _critOwner)) return;
                    if (_critOwner.stat != null) { _critOwner.stat.DetachValues(_critBuff); _critOwner.stat.SetNeedUpdate(); }
                    _critBuff = null;
                    _critOwner = null;
                    D.Line("[DOM] 变身结束 → 暴击率加成已摘除");
                }
                catch (Exception e) { if (_errLog++ < 3) D.Err("[DOM] 变身卸下异常：" + e.Message); }
            }
        }

        // 2) 技能命中：给目标创伤，再施加一次立即结算流血（血祭式，不减伤）。
        [HarmonyPatch]
        private static class Patch_TryAttackCharacter
        {
            private static MethodBase TargetMethod()
            {
                MethodInfo m = AccessTools.Method(typeof(Character), "TryAttackCharacter", new Type[] { typeof(ITarget), typeof(Damage).MakeByRefType() });
                TryAttackResolved = m != null;
                return m;
            }

            private static void Postfix(Character __instance, ITarget target, ref Damage damage, bool __result)
            {
                try
                {
                    // __result false means the attack did not land, so nothing is applied.
                    if (!__result || __instance == null || __instance.playerComponents == null) return;
                    bool skill = damage.motionType == Damage.MotionType.Skill;
                    // Skill hits need WoundOnSkill; any other hit needs both WoundOnBasic and
                    // basic motion. A basic hit with WoundOnBasic off, or a dash hit, returns
                    // here.
                    if (skill ? !Plugin.WoundOnSkill : !(Plugin.WoundOnBasic && damage.motionType == Damage.MotionType.Basic)) return;
                    if (!IsDominator(__instance)) return;
                    Character victim = target != null ? target.character : null;
                    if (victim == null || victim.health == null || victim.health.dead) return;
                    // WoundCastGate decides whether this caster may wound this victim now; a
                    // refusal skips both applications.
                    if (!WoundCastGate.AllowWound(__instance, victim)) return;
                    // The second GiveStatus runs only if the first one was accepted.
                    if (!__instance.GiveStatus(victim, Wound)) return;
                    __instance.GiveStatus(victim, Wound);
                    if (_woundLog++ < 5) D.Line("[DOM] 技能命中 " + victim.name + " → 创伤 + 立即流血");
                }
                catch (Exception e) { if (_errLog++ < 3) D.Err("[DOM] 命中创伤异常：" + e.Message); }
            }
        }

        // 3) 复活：层数 +1，并给未知的黑暗补一层（同重组复活）。
        [HarmonyPatch]
        private static class Patch_Revive_ReviveOwner
        {
            private static MethodBase TargetMethod()
            {
                MethodInfo m = AccessTools.Method(typeof(Revive.Instance), "ReviveOwner");
                ReviveOwnerResolved = m != null;
                return m;
            }

            private static void Postfix(Revive.Instance __instance)
            {
                try
                {
                    Character c = __instance.owner;
                    // Runs after ReviveOwner and counts only when the owner actually came back
                    // with health above 0.
                    if (c == null || c.health == null || c.health.currentHealth <= 0) return;
                    // DarkOmen gets its stack before OnRevive, so an exception in AddStack skips
                    // the revive stack as well.
                    DarkOmenStackMod.AddStack(c);
                    OnRevive(c);
                }
                catch (Exception e) { D.Err("Revive.ReviveOwner 异常：\n" + e); }
            }
        }
    }
}
