/*
 * Harmony patches that change a weapon whose objects are named with GlacialSkull. They let one
 * range constraint pass under GlacierSlash objects, and freeze enemies hit by the slash that
 * follows a skill. They also raise the on-hit freeze chance by weapon rarity, raise an ApplyStatus
 * chance under Ability Attacher, and force the weapon's Swap action when its wielder is damaged,
 * with a cooldown icon. The Install methods attach the patches. The Health.TakeDamage prefix sends
 * each hit first to the slash-freeze check and then to the Swap trigger. The Character.Update
 * prefix keeps the icon in sync and runs the per-frame Tick methods, which issue the tickets that
 * the damage path spends. All state is static and keyed by Unity instance IDs.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using HarmonyLib;
using Characters;
using Characters.Actions;
using Characters.Gear;
using Characters.Gear.Weapons;
using Characters.Operations;
using Action = Characters.Actions.Action;
namespace ZalmeZo
{
    /// <summary>
    /// 冰河巨剑 · 划破冰河：不瞄准结冰敌人也能命中。
    ///
    /// 这招有一个检查范围内是否存在结冰敌人的前置条件
    /// （EnemyStatusWithinRangeConstraint）。这里让它在 GlacierSlash 物件树下恒通过，
    /// 其它技能的前置条件不受影响。
    /// </summary>
    internal static class Patch_GlacialSkull_SlashNoFreezeGate
    {
        /// <summary>
        /// Counts accepted overrides so that the D.Line call below runs only for the first eight of
        /// them; the counter keeps increasing after that.
        /// </summary>
        private static int _logAllowed;

        internal static void Install(Harmony h)
        {
            try
            {
                // Resolves Pass on the constraint type by name. If it returns null, the guard
                // below aborts before anything is patched.
                MethodInfo target = AccessTools.Method(typeof(Characters.Actions.Constraints.EnemyStatusWithinRangeConstraint), "Pass");
                // The postfix is private, so it is looked up with NonPublic | Static; a plain
                // GetMethod would not find it.
                MethodInfo post = typeof(Patch_GlacialSkull_SlashNoFreezeGate).GetMethod("Postfix",
                    BindingFlags.Static | BindingFlags.NonPublic);
                if (target == null || post == null)
                {
                    D.Err("[GLACIAL] 缺件 —— 划破冰河免结冰前置未安装（target=" + (target != null) + ", post=" + (post != null) + "）");
                    return;
                }
                // A postfix runs after the game's own Pass and can only change its result. The
                // constraint's own logic still runs unchanged for every caller.
                h.Patch(target, postfix: new HarmonyMethod(post));
                D.Line("[GLACIAL][PATCHED] EnemyStatusWithinRangeConstraint::Pass（划破冰河不再要求范围内有结冰敌人）");
            }
            catch (Exception e) { D.Err("[GLACIAL] Install(no-freeze-gate) 异常: " + e); }
        }

        /// <summary>
        /// __result is Pass's return value by reference. Only a false result is ever turned into
        /// true, and a true result is never made false.
        /// </summary>
        private static void Postfix(Characters.Actions.Constraints.EnemyStatusWithinRangeConstraint __instance, ref bool __result)
        {
            // When the game already passes the check, there is nothing to override, so the owner
            // walk below is skipped.
            if (__result) return;
            try
            {
                // 只处理划破冰河：前置条件挂在它自己的 Slash 物件树下
                if (__instance == null) return;
                // Constraints outside a GlacierSlash hierarchy keep the false result, so the
                // override stays limited to that one move.
                if (!IsGlacierSlashOwner(__instance.transform)) return;
                __result = true;
                // The post-increment compares the old count, so the line runs on counts 0 through
                // 7 and prints 1 through 8.
                if (_logAllowed++ < 8)
                    D.Line("[GLACIAL] 划破冰河：无结冰敌人也放行（第 " + _logAllowed + " 次）");
            }
            catch { }
        }

        /// <summary>
        /// Checks the transform itself and up to four ancestors, five levels in all. For example, a
        /// constraint three levels below an object named "IceGlacierSlashA" matches, because the
        /// check is a case-insensitive substring test. A match six levels up is not found.
        /// </summary>
        private static bool IsGlacierSlashOwner(UnityEngine.Transform t)
        {
            for (int i = 0; i < 5 && t != null; i++, t = t.parent)
            {
                string nm = t.name;
                if (!string.IsNullOrEmpty(nm) && nm.IndexOf("GlacierSlash", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// 冰河巨剑 · 划破冰河：技能之后的那一下斩击让敌人处于「结冰」状态。
    ///
    /// 每次放技能发一张票，斩击命中时花掉这张票，在 SlashSpan 时段内的命中都能上冰；
    /// 已是结冰态的敌人不重复，同一敌人 0.5 秒内只上一次冰。
    /// </summary>
    internal static class Patch_GlacialSkull_SlashFreeze
    {
        /// <summary>
        /// Length of one slash window in unscaled seconds. One ticket freezes every hit that lands
        /// within 0.3 s of the first frozen hit.
        /// </summary>
        internal const float SlashSpan = 0.3f;
        /// <summary>
        /// The value is only ever set to 1 by Tick or to 0 when a ticket is spent. A missing key
        /// reads as 0, which means no ticket.
        /// </summary>
        private static readonly Dictionary<int, int> _ticket = new Dictionary<int, int>();          // 玩家 → 手里有几张技能票（0/1）
        /// <summary>
        /// A missing key reads as 0. Since unscaledTime is past 0, the first slash hit always goes
        /// through the ticket check.
        /// </summary>
        private static readonly Dictionary<int, float> _slashSpanUntil = new Dictionary<int, float>(); // 玩家 → 本轮斩击时段截止（unscaledTime）
        /// <summary>
        /// Old entries are pruned in OnHealthTakeDamage every five seconds, so this map does not
        /// keep every enemy ever frozen.
        /// </summary>
        private static readonly Dictionary<int, float> _freezeStamp = new Dictionary<int, float>(); // 敌人 → 上次新鲜结冰的时刻
        /// <summary>
        /// Starting at -999 makes the first freeze run a prune right away.
        /// </summary>
        private static float _freezePrune = -999f;
        /// <summary>
        /// Set only while GiveStatus runs. If that call leads back into OnHealthTakeDamage through
        /// the TakeDamage prefix, the inner call returns at once instead of looping.
        /// </summary>
        private static bool _inFreeze;
        private static int _logFreeze, _logSkill, _logDry;

        private static bool IsSlash(Action a)
        {
            // A null action can come from a character with no running motion; it is treated as not
            // a slash.
            if (a == null) return false;
            try
            {
                UnityEngine.GameObject go = a.gameObject;
                if (go == null) return false;
                // The match uses the action's GameObject name, case-insensitively, the same
                // substring the constraint patch looks for in its ancestors.
                return go.name.IndexOf("GlacierSlash", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        internal static bool IsSkill(Action a)
        {
            if (a == null) return false;
            try
            {
                // The slash is ruled out first, so the slash itself never counts as a skill and
                // cannot issue the ticket it is meant to spend.
                if (IsSlash(a)) return false;
                if (a.type == Action.Type.Skill) return true;
                // Any ChargeAction counts, whatever its type field says.
                return a is ChargeAction;                              // 蓄力动作也算技能
            }
            catch { return false; }
        }

        /// <summary>
        /// 每帧扫描：只要本轮放的是技能、手里又没有票，就发一张（由 Character.Update 前缀调用）。
        /// </summary>
        internal static void Tick(Character p)
        {
            // Runs every frame for each character with playerComponents. It does not check the
            // weapon, so tickets are issued for any skill. A spent ticket is renewed on the next
            // frame the running action is still a skill.
            try
            {
                Motion motion = p.runningMotion;
                Action a = (motion != null) ? motion.action : null;
                if (!IsSkill(a)) return;
                // Keyed by the character's GameObject instance ID, the same key OnHealthTakeDamage
                // uses for the attacker.
                int pid = p.gameObject.GetInstanceID();
                int have;
                _ticket.TryGetValue(pid, out have);
                // At most one ticket is held, so casting several skills before slashing still
                // allows only one slash window.
                if (have > 0) return;                                 // 本轮技能的票尚未花掉
                _ticket[pid] = 1;
                if (_logSkill++ < 8)
                    D.Line("[GLACIAL] 技能 → 发一张结冰票（" + a.gameObject.name + " / " + a.type + "）");
            }
            catch { }
        }

        /// <summary>
        /// 受击时判定划破冰河的斩击（由 Health::TakeDamage 前缀调用）。
        /// 只认攻击者当前正在执行的划破冰河动作。
        /// </summary>
        internal static void OnHealthTakeDamage(Health h, ref Damage dmg)
        {
            // Returns during a status application already in progress, so a nested TakeDamage
            // cannot spend a ticket or apply a second freeze.
            if (_inFreeze) return;
            try
            {
                Character target = (h != null) ? h.owner : null;
                if (target == null) return;
                // Player characters are never frozen here, even by another player's slash.
                if (target.type == Character.Type.Player) return;     // 不冻玩家

                Character attacker = null;
                try { attacker = dmg.attacker.character; } catch { }
                // Only attackers with playerComponents qualify, so enemy attacks end here.
                if (attacker == null || attacker.playerComponents == null) return;

                // 攻击者当前武器名须带 GlacialSkull
                Weapon w = null;
                // Any failure along the inventory chain ends the check, since no weapon can be
                // confirmed.
                try { w = attacker.playerComponents.inventory.weapon.current; } catch { return; }
                if (w == null || string.IsNullOrEmpty(w.name)) return;
                if (w.name.IndexOf("GlacialSkull", StringComparison.OrdinalIgnoreCase) < 0) return;

                Action a = null;
                try
                {
                    Motion m = attacker.runningMotion;
                    if (m != null) a = m.action;
                }
                catch { }
                // The attacker's action that is running at the moment of the hit decides. Damage
                // that lands after the slash action has ended does not qualify.
                if (!IsSlash(a)) return;

                int gid = attacker.gameObject.GetInstanceID();
                float now = UnityEngine.Time.unscaledTime;
                float until;
                _slashSpanUntil.TryGetValue(gid, out until);
                // Example: a ticketed hit at 10.00 sets the end of the window to 10.30. Hits at
                // 10.10 and 10.25 skip this block and may freeze. A hit at 10.40 needs a new
                // ticket.
                if (now > until)
                {
                    // 这一下斩击才开始 —— 检查有没有票
                    int have;
                    _ticket.TryGetValue(gid, out have);
                    // Without a ticket the damage still goes through, because this prefix never
                    // cancels it; only the freeze is withheld.
                    if (have <= 0)
                    {
                        if (_logDry++ < 8)
                            D.Line("[GLACIAL] 划破冰河命中，但手里没有技能票 → 只打伤害、不结冰");
                        return;
                    }
                    _ticket[gid] = 0;                                 // 花票
                    // The ticket is spent on the first slash hit, even if that enemy is already
                    // frozen or in its cooldown below.
                    _slashSpanUntil[gid] = now + SlashSpan;
                }

                // 已是结冰态则不重复；同一敌人 0.5 秒内只上一次冰
                if (target.status != null && target.status.freezed) return;
                int tid = target.gameObject.GetInstanceID();
                float stampT;
                // Example: the same enemy hit at 10.0 and again at 10.3 is skipped the second
                // time, because 0.3 is less than 0.5.
                if (_freezeStamp.TryGetValue(tid, out stampT) && now - stampT < 0.5f) return; // 刚从我们手里上过一次
                // The stamp is written before GiveStatus, so a freeze that fails or throws still
                // blocks that enemy for 0.5 s.
                _freezeStamp[tid] = now;
                // Pruning runs at most once every five seconds. It collects keys first and removes
                // them after, because a Dictionary cannot be changed while it is being enumerated.
                if (now - _freezePrune > 5f)
                {
                    _freezePrune = now;
                    List<int> stale = null;
                    foreach (KeyValuePair<int, float> kv in _freezeStamp)
                        if (now - kv.Value > 5f) { if (stale == null) stale = new List<int>(); stale.Add(kv.Key); }
                    if (stale != null) for (int i = 0; i < stale.Count; i++) _freezeStamp.Remove(stale[i]);
                }

                // 直接上结冰状态
                bool done = false;
                // The flag is set immediately before the call and cleared in finally, so an
                // exception cannot leave it set.
                _inFreeze = true;
                try
                {
                    // The result of GiveStatus only picks the log wording and changes no state.
                    done = attacker.GiveStatus(target, new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Freeze));
                }
                catch { }
                finally { _inFreeze = false; }

                if (_logFreeze++ < 10)
                    D.Line("[GLACIAL] 技能后 · 划破冰河命中 → 结冰" + (done ? "成功" : "未生效") + "（" + attacker.name + " → " + target.name + "）");
            }
            catch { _inFreeze = false; }
        }
    }

    /// <summary>
    /// 冰河巨剑 · 普攻结冰几率（传说 10% / 史诗 6% / 稀有 3%）。按玩家当前武器的稀有度分档。
    /// </summary>
    internal static class Patch_GlacialSkull_FreezeChance
    {
        /// <summary>
        /// Percent value written into the ability's _chance field when the current weapon is
        /// Legendary.
        /// </summary>
        private const int LegendaryChance = 10;   // 传说 10%
        /// <summary>
        /// Percent used for Unique weapons. All other rarities leave the field as it is.
        /// </summary>
        private const int UniqueChance = 6;       // 史诗 6%（稀有 3% 是游戏默认，不需要补丁）
        /// <summary>
        /// Both fields are resolved once in Install and used by Prefix. If either is missing,
        /// Prefix returns at once.
        /// </summary>
        private static FieldInfo _fChance;
        private static FieldInfo _fStatus;
        private static int _log;

        // 在 Characters.Abilities.ApplyStatusOnGaveDamage.Instance.OnGaveDamage 上挂 Prefix。
        internal static void Install(Harmony h)
        {
            // If any reflection lookup fails, the method aborts before patching, so the game never
            // calls a prefix that is missing its fields.
            try
            {
                Type abilityType = typeof(Characters.Abilities.ApplyStatusOnGaveDamage);
                _fChance = abilityType.GetField("_chance", BindingFlags.NonPublic | BindingFlags.Instance);
                _fStatus = abilityType.GetField("_status", BindingFlags.NonPublic | BindingFlags.Instance);
                // Targets the nested Instance type's OnGaveDamage, while the fields are read from
                // the outer ability object that the instance points to.
                MethodInfo target = AccessTools.Method(typeof(Characters.Abilities.ApplyStatusOnGaveDamage.Instance), "OnGaveDamage");
                MethodInfo pre = typeof(Patch_GlacialSkull_FreezeChance).GetMethod("Prefix",
                    BindingFlags.Static | BindingFlags.NonPublic);
                if (target == null || pre == null || _fChance == null || _fStatus == null)
                {
                    D.Err("[GLACIAL] 缺件 —— 普攻结冰分档未安装（target=" + (target != null) + ", pre=" + (pre != null) + ", fc=" + (_fChance != null) + ", fs=" + (_fStatus != null) + "）");
                    return;
                }
                h.Patch(target, prefix: new HarmonyMethod(pre));
                D.Line("[GLACIAL][PATCHED] ApplyStatusOnGaveDamage::OnGaveDamage（普攻结冰：传说 " + LegendaryChance + "% / 史诗 " + UniqueChance + "% / 稀有 3%）");
            }
            catch (Exception e) { D.Err("[GLACIAL] Install(freeze) 异常: " + e); }
        }

        // 在 ApplyStatusOnGaveDamage.Instance.OnGaveDamage 之前把 _chance 改成我们的档位。
        private static void Prefix(Characters.Abilities.ApplyStatusOnGaveDamage.Instance __instance)
        {
            // The value is written to the shared ability object, not the instance, so it stays in
            // place after the call and for later hits.
            try
            {
                if (__instance == null) return;
                Characters.Abilities.ApplyStatusOnGaveDamage ab = __instance.ability;
                if (ab == null || _fStatus == null || _fChance == null) return;
                Characters.Character owner = __instance.owner;
                if (owner == null) return;
                // Owners without playerComponents return here, so abilities on non-player
                // characters keep their chance.
                try { if (owner.playerComponents == null) return; } catch { return; }
                Characters.CharacterStatus.ApplyInfo info = _fStatus.GetValue(ab) as Characters.CharacterStatus.ApplyInfo;
                // Only abilities whose configured status is Freeze are changed; other on-hit
                // statuses keep their chance.
                if (info == null || info.kind != Characters.CharacterStatus.Kind.Freeze) return;

                Weapon w = null;
                try { w = owner.playerComponents.inventory.weapon.current; } catch { return; }
                // The same name test as elsewhere: the weapon's name must contain GlacialSkull,
                // case-insensitively.
                if (w == null || string.IsNullOrEmpty(w.name) || w.name.IndexOf("GlacialSkull", StringComparison.OrdinalIgnoreCase) < 0) return;

                int chance;
                if (w.rarity == Rarity.Legendary) chance = LegendaryChance;
                else if (w.rarity == Rarity.Unique) chance = UniqueChance;
                else return;                                          // 稀有：游戏默认 3%
                int current = (int)_fChance.GetValue(ab);
                // Skips the reflection write and the log when the value already matches. After the
                // first change this returns on almost every hit.
                if (current == chance) return;
                _fChance.SetValue(ab, chance);
                if (_log++ < 8)
                    D.Line("[GLACIAL] 冰河小骨普攻结冰几率 " + current + "% → " + chance + "%（" + w.name + " / " + w.rarity + "）");
            }
            catch { }
        }
    }

    /// <summary>
    /// 冰河巨剑（传说）· 被动范围结冰：把 Ability Attacher 下 ApplyStatus 的结冰概率改成 20%。
    /// </summary>
    internal static class Patch_GlacialSkull_AuraFreeze
    {
        /// <summary>
        /// Percent written into matching ApplyStatus operations.
        /// </summary>
        internal const int ChancePercent = 20;
        private static FieldInfo _fChance;
        /// <summary>
        /// Instance ID of the last weapon object processed. A newly spawned or different weapon
        /// object has another ID and is scanned again.
        /// </summary>
        private static int _doneId;                           // 已改过的武器物件
        private static int _log;

        internal static void Tick(Character p)
        {
            // Runs every frame from UpdatePrefix, but does the child scan only once per weapon
            // object, and only after at least one matching operation has been found.
            try
            {
                Weapon w = null;
                try { w = p.playerComponents.inventory.weapon.current; }
                catch { return; }
                if (w == null || w.gameObject == null) return;

                string wName = w.name;
                if (string.IsNullOrEmpty(wName)) return;
                // Narrower than the other patches: only weapons whose name contains GlacialSkull_3
                // are changed.
                if (wName.IndexOf("GlacialSkull_3", StringComparison.OrdinalIgnoreCase) < 0) return;

                int wid = w.gameObject.GetInstanceID();
                if (wid == _doneId) return;

                CharacterOperation[] ops;
                // The true argument includes inactive children, so operations under disabled
                // objects are changed too.
                try { ops = w.GetComponentsInChildren<CharacterOperation>(true); }
                catch { return; }
                if (ops == null) return;

                // The field is resolved on first use and kept. Both public and non-public flags
                // are given, so either visibility is found.
                if (_fChance == null)
                    _fChance = typeof(ApplyStatus).GetField("_chance", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (_fChance == null) return;

                int found = 0;
                for (int i = 0; i < ops.Length; i++)
                {
                    ApplyStatus op = ops[i] as ApplyStatus;
                    if (op == null || !UnderAbilityAttacher(op.transform)) continue;
                    int current;
                    // Convert.ToInt32 accepts any numeric field type. An operation whose value
                    // cannot be read is skipped and not counted.
                    try { current = Convert.ToInt32(_fChance.GetValue(op)); }
                    catch { continue; }
                    // Counted before the equality check, so operations already at 20 still mark
                    // the weapon as done.
                    found++;
                    if (current == ChancePercent) continue;
                    try { _fChance.SetValue(op, ChancePercent); }
                    catch { continue; }
                    if (_log++ < 4)
                        D.Line("[GLACIAL] 传说冰骨被动（每 5 秒范围）结冰概率 " + current + "% → " + ChancePercent + "%");
                }
                // When no matching operation exists yet, _doneId is left unchanged and the scan
                // repeats next frame, which covers children that appear later.
                if (found > 0) _doneId = wid;
            }
            catch { }
        }

        /// <summary>
        /// Searches the transform and up to seven ancestors for a name that contains "Ability
        /// Attacher", case-insensitively. Any exception counts as no match.
        /// </summary>
        private static bool UnderAbilityAttacher(UnityEngine.Transform t)
        {
            try
            {
                for (int i = 0; i < 8 && t != null; t = t.parent, i++)
                    if (t.name.IndexOf("Ability Attacher", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            catch { }
            return false;
        }
    }

    internal static class Patch_GlacialSkull_SlashDoubleFrozen
    {
        /// <summary>
        /// One cached action is shared by every caller. It is found again whenever the weapon's
        /// instance ID changes or the cache is null.
        /// </summary>
        private static Action _swapAction;                    // 武器的 Swap 动作（直接强制启动）
        private static int _swapWeaponId;                    // 缓存的 Swap 来自哪把武器（切换武器时失效）
        /// <summary>
        /// A single timestamp shared across all characters and weapons. Starting at -999 makes the
        /// first call find no cooldown.
        /// </summary>
        private static float _lastHibernateTime = -999f;      // 上次进入冬眠的时刻
        private static int _logHibernate;
        /// <summary>
        /// All three cooldowns are in unscaled seconds, so pausing or slowing game time does not
        /// lengthen them.
        /// </summary>
        private const float LegendaryCooldown = 10f;          // 传说
        private const float UniqueCooldown = 20f;             // 史诗
        private const float RareCooldown = 30f;               // 稀有

        private static ModHibernateIcon _iconInst;
        private static int _logIcon;

        // 传说 10 秒 / 史诗 20 秒 / 稀有 30 秒；取不到当前武器时按传说算。
        internal static float CooldownOf(Weapon w)
        {
            // Null weapons, Legendary, any other rarity and exceptions from reading rarity all get
            // the 10 s value.
            if (w == null) return LegendaryCooldown;
            try
            {
                if (w.rarity == Rarity.Rare) return RareCooldown;
                if (w.rarity == Rarity.Unique) return UniqueCooldown;
            }
            catch { }
            return LegendaryCooldown;
        }

        internal static float RemainingWith(float total)
        {
            // A total of zero or less means no cooldown and guards the division in Refresh.
            if (total <= 0f) return 0f;
            float passed = UnityEngine.Time.unscaledTime - _lastHibernateTime;
            // Example: total 20, last swap at 100 s, now 112 s gives 8 s left. At 125 s the result
            // is clamped to 0 rather than -5.
            float r = total - passed;
            return r < 0f ? 0f : r;
        }

        internal static Weapon CurrentWeapon(Character c)
        {
            try { return c.playerComponents.inventory.weapon.current; }
            catch { return null; }
        }

        // 受击时尝试进入冬眠（Health.TakeDamage 前缀）；
        // 另挂 Character.Update 前缀，驱动冷却图标与各 Tick。
        internal static void Install(Harmony h)
        {
            // Patches two methods. A failure to find the Update pair only logs, but an exception
            // in either step aborts the rest.
            try
            {
                // The explicit ref parameter types pick the overload that takes Damage and double
                // by reference.
                MethodInfo target = AccessTools.Method(typeof(Characters.Health), "TakeDamage",
                    new Type[] { typeof(Characters.Damage).MakeByRefType(), typeof(double).MakeByRefType() });
                MethodInfo pre = typeof(Patch_GlacialSkull_SlashDoubleFrozen).GetMethod("Prefix",
                    BindingFlags.Static | BindingFlags.NonPublic);
                if (target == null || pre == null)
                {
                    D.Err("[GLACIAL] 缺件 —— 划破冰河对结冰 ×2 未安装（target=" + (target != null) + ", pre=" + (pre != null) + "）");
                    return;
                }
                h.Patch(target, prefix: new HarmonyMethod(pre));
                D.Line("[GLACIAL][PATCHED] Health::TakeDamage（受击进冬眠）");

                // 冷却图标：挂在 Character.Update 前缀上。
                MethodInfo upd = AccessTools.Method(typeof(Characters.Character), "Update");
                MethodInfo preU = typeof(Patch_GlacialSkull_SlashDoubleFrozen).GetMethod("UpdatePrefix",
                    BindingFlags.Static | BindingFlags.NonPublic);
                if (upd != null && preU != null)
                {
                    h.Patch(upd, prefix: new HarmonyMethod(preU));
                    D.Line("[GLACIAL][PATCHED] Character::Update（冬眠冷却图标）");
                }
                else D.Err("[GLACIAL] 缺件 —— 冬眠冷却图标未安装（upd=" + (upd != null) + ", pre=" + (preU != null) + "）");
            }
            catch (Exception e)
            {
                D.Err("[GLACIAL] Install(×2) 异常: " + e);
            }
        }

        /// <summary>
        /// __0 binds the first argument by position and is passed on by ref to the slash-freeze
        /// check. The prefix returns void, so the damage always goes through.
        /// </summary>
        private static void Prefix(Characters.Health __instance, ref Characters.Damage __0)
        {
            try
            {
                if (__instance == null) return;
                // 划破冰河结冰判定
                try { Patch_GlacialSkull_SlashFreeze.OnHealthTakeDamage(__instance, ref __0); } catch { }
                Characters.Character player = __instance.owner;
                if (player == null || player.status == null) return;
                // Only damaged characters with playerComponents can trigger the Swap action. An
                // enemy hit by the slash ends here.
                try { if (player.playerComponents != null) TriggerHibernate(player); } catch { }
            }
            catch { }
        }

        // 当前武器为冰河巨剑（物件名带 GlacialSkull）且不在冷却中时，强制启动武器的 Swap 动作进入冬眠。
        private static void TriggerHibernate(Characters.Character target)
        {
            // Returns silently when the inventory chain cannot be read.
            Weapon w = null;
            try { w = target.playerComponents.inventory.weapon.current; }
            catch { return; }
            if (w == null || w.gameObject == null) return;

            string wName = w.name;
            if (string.IsNullOrEmpty(wName) || wName.IndexOf("GlacialSkull", StringComparison.OrdinalIgnoreCase) < 0) return;

            // 冬眠冷却（传说 10 秒 / 史诗 20 秒 / 稀有 30 秒）：进过冬眠后这段时间内再受击不再沉睡。
            float threshold = CooldownOf(w);
            // Despite the variable name, this is the remaining cooldown in seconds. Any value
            // above zero blocks the trigger.
            float since = RemainingWith(threshold);
            if (since > 0f)
            {
                if (_logHibernate++ < 12)
                    D.Line("[GLACIAL] 冬眠冷却中，还剩 " + since.ToString("F1") + " 秒（" + wName + " / " + w.rarity + "）");
                return;
            }

            int wid = w.gameObject.GetInstanceID();
            // The search runs again when no action is cached, so a weapon without a Swap action is
            // searched on every qualifying hit.
            if (_swapAction == null || wid != _swapWeaponId)
            {
                _swapAction = FindSwapAction(w.gameObject);
                _swapWeaponId = wid;
                if (_logHibernate++ < 4)
                    D.Line(_swapAction != null
                        ? "[GLACIAL] 找到替换（冬眠）动作：" + _swapAction.gameObject.name + "（" + wName + " / active=" + _swapAction.gameObject.activeInHierarchy + "）"
                        : "[GLACIAL][DIAG] 当前武器没有替换动作（" + wName + "）→ 不触发");
            }
            // An action already running is not restarted, and the cooldown is not stamped.
            if (_swapAction == null || _swapAction.running) return;

            // 直接 ForceStart，跳过动作自身的发动条件。
            _lastHibernateTime = UnityEngine.Time.unscaledTime;
            try
            {
                // ForceStart is used rather than a normal start, so the action's own start
                // conditions are skipped.
                _swapAction.ForceStart();
                if (_logHibernate++ < 8)
                    D.Line("[GLACIAL] 受击 → 进入冬眠（" + wName + " / 冷却 " + threshold.ToString("F0") + " 秒）");
            }
            catch (Exception e)
            {
                if (_logHibernate++ < 8)
                    D.Line("[GLACIAL] 进入冬眠失败：" + e.Message);
            }
        }

        // 在武器物件树下找类型为 Swap、且自身或上三层中有物件名为 Swap 的动作。
        private static Characters.Actions.Action FindSwapAction(UnityEngine.GameObject root)
        {
            // Returns the first match in GetComponentsInChildren order. Inactive children are
            // included.
            try
            {
                if (root == null) return null;
                var all = root.GetComponentsInChildren<Characters.Actions.Action>(true);
                if (all == null) return null;
                for (int i = 0; i < all.Length; i++)
                {
                    var a = all[i];
                    if (a == null) continue;
                    if (a.type != Characters.Actions.Action.Type.Swap) continue;
                    UnityEngine.Transform t = a.transform;
                    // The action's own object and up to three ancestors are checked. The name must
                    // be exactly "Swap", case-sensitive, unlike the substring tests elsewhere.
                    for (int k = 0; k < 4 && t != null; k++, t = t.parent)
                        if (t.name == "Swap") return a;
                }
            }
            catch { }
            return null;
        }

        // 冷却图标重试时刻
        private static float _iconRetryTime = -999f;

        // 接在 Character.Update 前缀上：同步冷却图标，并驱动各 Tick。
        private static void UpdatePrefix(Characters.Character __instance)
        {
            // Runs before every Character.Update, but only characters with playerComponents get
            // past this line.
            try
            {
                if (__instance == null || __instance.playerComponents == null) return;
                // The icon is synced before the Ticks. Each Tick catches its own errors, and this
                // outer catch stops one failure from skipping all the others.
                SyncIcon(__instance);
                Patch_GlacialSkull_AuraFreeze.Tick(__instance);
                Patch_GlacialSkull_SlashFreeze.Tick(__instance);
                Patch_GlacialSkull_SlashSpeed.Tick(__instance);
                Patch_EssenceCarryStat.Tick(__instance);
                Patch_RavenLord_EssenceMagic.Tick(__instance);
            }
            catch { }
        }

        /// <summary>
        /// Keeps at most one icon instance for the whole process, tracking one owner.
        /// </summary>
        private static void SyncIcon(Characters.Character p)
        {
            Weapon w = null;
            try { w = p.playerComponents.inventory.weapon.current; }
            catch { return; }

            bool isSkull = w != null && !string.IsNullOrEmpty(w.name) && w.name.IndexOf("GlacialSkull", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!isSkull)
            {
                // When the weapon is not a GlacialSkull, only this character's own icon is
                // removed; an icon owned by another character is left alone.
                if (_iconInst != null && ReferenceEquals(_iconInst.Owner, p))
                {
                    try { if (_iconInst.IsAttached) p.ability.Remove(_iconInst); } catch { }
                    _iconInst = null;
                }
                return;
            }
            UnityEngine.Sprite wIcon = null;
            try { wIcon = w.mainIcon; } catch { }
            // Normal path: the icon is attached and belongs to this character, so only the sprite
            // is refreshed, which covers a switch between GlacialSkull weapons.
            if (_iconInst != null && _iconInst.IsAttached && ReferenceEquals(_iconInst.Owner, p))
            {
                if (wIcon != null) _iconInst.SetIcon(wIcon);
                return;
            }
            // Drops a detached icon, or one owned by another character, before creating a new one.
            if (_iconInst != null) { try { _iconInst.Owner.ability.Remove(_iconInst); } catch { } _iconInst = null; }
            // Creation is tried at most once every 0.5 s, so a character that keeps rejecting the
            // icon is not given a new instance every frame.
            if (UnityEngine.Time.unscaledTime - _iconRetryTime < 0.5f) return;
            _iconRetryTime = UnityEngine.Time.unscaledTime;

            var inst = new ModHibernateIcon(p, wIcon);
            try { p.ability.Add(inst); }
            catch { }
            // Attach sets IsAttached. If Add did not attach the instance, it is not stored, and
            // the next attempt after 0.5 s creates a fresh one.
            if (inst.IsAttached) { _iconInst = inst; return; }
            if (_logIcon++ < 3) D.Line("[GLACIAL] 冬眠冷却图标暂未挂上（玩家不 active），稍后重试");
        }

        // 冬眠冷却图标。
        internal sealed class ModHibernateIcon : Characters.Abilities.IAbility, Characters.Abilities.IAbilityInstance
        {
            /// <summary>
            /// The same object serves as both the ability and its instance, so owner and state are
            /// held here directly.
            /// </summary>
            private readonly Characters.Character _owner;
            private UnityEngine.Sprite _icon;
            private bool _attached;
            private float _fill;
            internal ModHibernateIcon(Characters.Character owner, UnityEngine.Sprite icon) { _owner = owner; _icon = icon; }
            internal bool IsAttached { get { return _attached; } }
            internal Characters.Character Owner { get { return _owner; } }
            internal void SetIcon(UnityEngine.Sprite s) { if (s != null) _icon = s; }

            // ---- Characters.Abilities.IAbility ----
            float Characters.Abilities.IAbility.duration { get { return float.PositiveInfinity; } }
            /// <summary>
            /// The fixed value 92 is what the ability list reads for this icon's priority.
            /// </summary>
            int Characters.Abilities.IAbility.iconPriority { get { return 92; } }
            /// <summary>
            /// Returns false, so swapping weapons does not remove the icon; SyncIcon removes it
            /// when the weapon no longer matches.
            /// </summary>
            bool Characters.Abilities.IAbility.removeOnSwapWeapon { get { return false; } }
            void Characters.Abilities.IAbility.Initialize() { }
            /// <summary>
            /// CreateInstance returns this object, whatever owner is passed in, so there is only
            /// ever one instance.
            /// </summary>
            Characters.Abilities.IAbilityInstance Characters.Abilities.IAbility.CreateInstance(Characters.Character owner) { return this; }

            // ---- Characters.Abilities.IAbilityInstance ----
            Characters.Character Characters.Abilities.IAbilityInstance.owner { get { return _owner; } }
            Characters.Abilities.IAbility Characters.Abilities.IAbilityInstance.ability { get { return this; } }
            /// <summary>
            /// The value is stored but never read by this class; the infinite duration and the
            /// constant false expired keep the icon until it is removed.
            /// </summary>
            float Characters.Abilities.IAbilityInstance.remainTime { get; set; }
            bool Characters.Abilities.IAbilityInstance.attached { get { return _attached; } }
            UnityEngine.Sprite Characters.Abilities.IAbilityInstance.icon { get { return _icon; } }
            float Characters.Abilities.IAbilityInstance.iconFillAmount { get { return _fill; } }
            bool Characters.Abilities.IAbilityInstance.iconFillInversed { get { return false; } }
            bool Characters.Abilities.IAbilityInstance.iconFillFlipped { get { return false; } }
            int Characters.Abilities.IAbilityInstance.iconStacks { get { return 0; } }
            bool Characters.Abilities.IAbilityInstance.expired { get { return false; } }

            /// <summary>
            /// The fill is recomputed every time step from the shared timestamp, so the icon
            /// follows the cooldown without its own timer.
            /// </summary>
            void Characters.Abilities.IAbilityInstance.UpdateTime(float deltaTime) { Refresh(); }
            void Characters.Abilities.IAbilityInstance.Refresh() { Refresh(); }
            void Characters.Abilities.IAbilityInstance.Attach() { _attached = true; Refresh(); }
            /// <summary>
            /// On detach the fill is set to full, the same value used when the computation fails.
            /// </summary>
            void Characters.Abilities.IAbilityInstance.Detach() { _attached = false; _fill = 1f; }

            // 按当前武器算冷却填充：0=冬眠可用 / 1=刚进冬眠。
            private void Refresh()
            {
                // Example: a Unique weapon with 20 s total and 5 s remaining gives 0.25. Clamp01
                // keeps the result within 0 to 1.
                float f;
                try
                {
                    float total = CooldownOf(CurrentWeapon(_owner));
                    f = total <= 0f ? 0f : UnityEngine.Mathf.Clamp01(RemainingWith(total) / total);
                }
                catch { f = 1f; }
                _fill = f;
            }
        }
    }
}
