/*
 * Scales one gear item's extra-hit damage multiplier by the player's Absolute Zero inscription
 * count, and adds a chance to freeze enemies on basic hits. Alongside it sit three other Harmony
 * patches: one retypes sweep attacks of stone-monkey clones and minions to Melee, one swaps a
 * weapon's guard ability variant after a successful guard, and one clears movement blocking on
 * guard motions. For the multiplier, GlacierBreakerMod.Tick works out the wanted value, writes it
 * into the bound hit info and raises a dirty flag. The prefix on
 * AdditionalHitByTargetStatus.Instance.OnOwnerGaveDamage then writes the same value into the live
 * instance's hit info, rebinds to it and clears the flag. All state is held in static fields.
 */
using HarmonyLib;
using Characters;
using Characters.Player;
using Characters.Actions;
using Characters.Abilities;
using Characters.Gear;
using Characters.Gear.Items;
using Characters.Gear.Weapons;
using Characters.Gear.Synergy.Inscriptions;
using UnityEngine;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System;
using Action = Characters.Actions.Action;

namespace ZalmeZo
{
    /// <summary>冰川破坏者：按绝对零度件数提高附伤倍率，普攻命中有概率赋予结冰。</summary>
    internal static class GlacierBreakerMod
    {
        private const string Prefab = "GlacierBreaker";
        /// <summary>
        /// Used both as the base of the formula and as the value Restore puts back.
        /// </summary>
        private const float BaseMultiplier = 2f;
        private const float PerPiece = 0.5f;
        /// <summary>
        /// Caps BonusOf: four pieces already give 4 × 0.5 = 2.0, so a fifth piece adds nothing.
        /// </summary>
        private const float MaxBonus = 2f;
        /// <summary>
        /// Percent chance for a single copy; StackedChance combines it over _freezeCount copies.
        /// </summary>
        private const int FreezeChance = 10;
        /// <summary>
        /// Limits how many success or failure lines ApplyFromInstance logs.
        /// </summary>
        private const int DiagCap = 10;

        /// <summary>
        /// _hitInfo and _fMult are the bound hit object and its _damageMultiplier field; writes
        /// happen only when both are set.
        /// </summary>
        private static object _hitInfo;
        private static FieldInfo _fMult;
        /// <summary>
        /// True once the multiplier for _lastCount has been written; Restore clears it so the next
        /// holding Tick writes again.
        /// </summary>
        private static bool _applied;
        /// <summary>
        /// Set by each Tick while holding and cleared by a successful ApplyFromInstance, so the
        /// prefix writes at most once per Tick.
        /// </summary>
        private static bool _dirty;
        private static bool _holds;
        private static int _diag;
        /// <summary>
        /// The character currently subscribed to onGaveDamage, kept so the handler can be detached
        /// from exactly that character.
        /// </summary>
        private static Character _freezeSub;
        /// <summary>
        /// Created on first use by the Freeze property and reused for every proc.
        /// </summary>
        private static CharacterStatus.ApplyInfo _freeze;
        private static int _freezeProcs;
        private static bool _freezeWarned;
        /// <summary>
        /// Copies held, used as n in StackedChance.
        /// </summary>
        private static int _freezeCount;
        /// <summary>
        /// -1 can never equal a real count (counts are 0 or more), so the first holding Tick always
        /// writes and logs.
        /// </summary>
        private static int _lastCount = -1;
        /// <summary>
        /// The last computed multiplier, which ApplyFromInstance copies into live hit objects.
        /// </summary>
        private static float _want = BaseMultiplier;

        /// <summary>
        /// Armed and Dirty together gate the OnOwnerGaveDamage prefix.
        /// </summary>
        internal static bool Armed => _holds;
        internal static bool Dirty => _dirty;

        /// <summary>
        /// Clears the binding, counters and pending flag, then tries to bind to the given item. It
        /// leaves _holds and the freeze subscription alone, and it logs any exception instead of
        /// throwing.
        /// </summary>
        internal static void Init(Item item)
        {
            _applied = false;
            _lastCount = -1;
            _hitInfo = null;
            _fMult = null;
            _dirty = false;
            _diag = 0;
            try
            {
                if (item != null) Bind(item);
            }
            catch (Exception e) { D.Err("GlacierBreakerMod.Init 异常: " + e.Message); }
        }

        internal static void Tick()
        {
            try
            {
                // The ledger count is merged with a direct held check. If the prefab is held but
                // the ledger reports 0, the count is treated as one copy so the freeze chance
                // stays at the base 10%.
                int held = GearBuffLedger.CountOf(Prefab);
                _holds = GearMod.PlayerHoldsPrefab(Prefab) || held > 0;
                if (_holds && held <= 0) held = 1;
                _freezeCount = held;
                // Runs before the early return so that dropping the item also detaches the freeze
                // handler.
                SyncFreezeSub(_holds);
                if (!_holds)
                {
                    _dirty = false;
                    // Puts the base multiplier back only if a bonus was written.
                    if (_applied) Restore();
                    return;
                }

                // Binding may have failed in Init (for example, with no item yet), so a held copy
                // is looked up lazily.
                if (_fMult == null)
                {
                    var found = GearMod.FindHeldPrefab(Prefab);
                    if (found != null) Bind(found);
                }

                int count = AbsoluteZeroCount();
                float bonus = BonusOf(count);
                // Example: 3 pieces → bonus 1.5 → 2 × 2.5 = 5; 0 pieces → 2.
                float mult = BaseMultiplier * (1f + bonus);
                _want = mult;
                // The bound hit is rewritten and logged only on the first write or when the count
                // changes.
                if (!_applied || count != _lastCount)
                {
                    _lastCount = count;
                    _applied = true;
                    if (_fMult != null && _hitInfo != null)
                    {
                        try { _fMult.SetValue(_hitInfo, mult); }
                        catch (Exception e) { D.Warn("[GLACIER] 写 _damageMultiplier 失败: " + e.Message); }
                    }
                    D.Line($"[GLACIER] 绝对零度 {count} 件 → 额外魔法伤害 +{bonus * 100f}%（附伤倍率 {BaseMultiplier} → {mult}）");
                }
                // Raised on every holding Tick, so the prefix rewrites whichever instance fires
                // next, even if the count is unchanged.
                _dirty = true;
            }
            catch (Exception e) { GearMod.TickError(Prefab, e); }
        }

        /// <summary>
        /// Called from the prefix with an AdditionalHitByTargetStatus.Instance. It skips instances
        /// whose owner is known to differ from the known player, reads ability._additionalHit and
        /// sets its _damageMultiplier to _want. It then rebinds _hitInfo/_fMult to that live
        /// object, so later Tick and Restore writes reach the same hit. Any early return or
        /// exception leaves _dirty set, so the next call retries.
        /// </summary>
        internal static void ApplyFromInstance(object instance)
        {
            if (!_dirty) return;
            try
            {
                object owner = GearMod.ReadField(instance, "owner");
                Character player = Patch_ManeOfBeastKing._player;
                if (player != null && owner != null && owner != (object)player) return;

                object ability = GearMod.ReadField(instance, "ability");
                if (ability == null) return;
                object hit = GearMod.ReadField(ability, "_additionalHit");
                if (hit == null) return;
                var f = AccessTools.Field(hit.GetType(), "_damageMultiplier");
                if (f == null) return;

                object old = f.GetValue(hit);
                f.SetValue(hit, _want);
                _hitInfo = hit;
                _fMult = f;
                _dirty = false;
                if (_diag < DiagCap)
                {
                    _diag++;
                    D.Line($"[GLACIER][HIT] 现场写入成功：附伤倍率 {old?.ToString()} → {_want}（绝对零度 {_lastCount} 件）");
                }
            }
            catch (Exception e)
            {
                if (_diag < DiagCap)
                {
                    _diag++;
                    D.Warn("[GLACIER][HIT] 现场写入失败: " + e.Message);
                }
            }
        }

        /// <summary>
        /// One shared Freeze ApplyInfo, built on first access.
        /// </summary>
        private static CharacterStatus.ApplyInfo Freeze
        {
            get
            {
                if (_freeze == null) _freeze = new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Freeze);
                return _freeze;
            }
        }

        /// <summary>
        /// Keeps the handler attached to at most one character, the current player, while the item
        /// is held. With no known player it returns at once and changes nothing.
        /// </summary>
        private static void SyncFreezeSub(bool hold)
        {
            try
            {
                Character player = Patch_ManeOfBeastKing._player;
                if (player == null) return;
                if (!hold)
                {
                    if (_freezeSub != null)
                    {
                        try { _freezeSub.onGaveDamage -= OnBasicHitFreeze; } catch { }
                        _freezeSub = null;
                    }
                    return;
                }
                // Already attached to this player, so it returns here to avoid a second
                // subscription firing twice.
                if (ReferenceEquals(_freezeSub, player)) return;
                // The player object changed, so the handler is removed from the old one first.
                if (_freezeSub != null)
                {
                    try { _freezeSub.onGaveDamage -= OnBasicHitFreeze; } catch { }
                }
                player.onGaveDamage += OnBasicHitFreeze;
                _freezeSub = player;
                D.Line("[GLACIER] 已订阅普攻命中事件（命中敌人 10% 概率赋予结冰）");
            }
            catch (Exception e)
            {
                // _freezeWarned is shared with OnBasicHitFreeze, so only the first failure from
                // either method is logged.
                if (!_freezeWarned)
                {
                    _freezeWarned = true;
                    D.Warn("[GLACIER] 订阅普攻事件失败: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Combines independent per-copy rolls as 1 − (1 − p)^n, rounded. Example, p = 10: n = 2
        /// gives 1 − 0.81 = 19%, and n = 3 gives 1 − 0.729 = 27%. An n of 0 or 1 returns p
        /// unchanged.
        /// </summary>
        private static int StackedChance(int per, int n)
        {
            if (n <= 1) return per;
            int chance = (int)Math.Round((1d - Math.Pow(1d - per / 100d, n)) * 100d);
            return chance <= 100 ? chance : 100;
        }

        /// <summary>
        /// Handles the player's onGaveDamage. It acts only while holding, only for Basic-motion
        /// damage, and only on a non-player character other than the player itself. It rolls the
        /// stacked chance and counts a proc only when GiveStatus reports the freeze was applied.
        /// </summary>
        private static void OnBasicHitFreeze(ITarget target, in Damage originalDamage, in Damage gaveDamage, double damageDealt)
        {
            try
            {
                if (!_holds) return;
                if (gaveDamage.motionType != Damage.MotionType.Basic) return;
                Character victim = target?.character;
                if (victim == null) return;
                if (victim.type == Character.Type.Player) return;
                Character player = Patch_ManeOfBeastKing._player;
                if (player == null || ReferenceEquals(player, victim)) return;

                int chance = StackedChance(FreezeChance, _freezeCount);
                if (!MMMaths.PercentChance(chance)) return;
                if (!player.GiveStatus(victim, Freeze)) return;

                _freezeProcs++;
                if (GearMod.Diag != null && GearMod.Diag.Value)
                    D.Line($"[GLACIER] 普攻结冰命中 {victim.name}（{chance}%，{_freezeCount} 件，累计 {_freezeProcs} 次）");
            }
            catch (Exception e)
            {
                if (!_freezeWarned)
                {
                    _freezeWarned = true;
                    D.Warn("[GLACIER] 结冰判定异常: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Example: 1 piece → 0.5, 3 → 1.5, 6 → 3.0, capped to 2.0; 0 or negative → 0.
        /// </summary>
        private static float BonusOf(int count)
        {
            if (count <= 0) return 0f;
            float bonus = count * PerPiece;
            return bonus > MaxBonus ? MaxBonus : bonus;
        }

        /// <summary>
        /// Reads the count of the AbsoluteZero inscription from the player's synergy. A missing
        /// link in that chain, or any exception, yields 0.
        /// </summary>
        private static int AbsoluteZeroCount()
        {
            try
            {
                Character player = Patch_ManeOfBeastKing._player;
                if (player == null || player.playerComponents == null) return 0;
                Inventory inventory = player.playerComponents.inventory;
                if (inventory == null || inventory.synergy == null || inventory.synergy.inscriptions == null) return 0;
                Inscription inscription = inventory.synergy.inscriptions[Inscription.Key.AbsoluteZero];
                return inscription == null ? 0 : inscription.count;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Searches every AbilityComponent under the item, inactive ones included, and binds the
        /// first AdditionalHitByTargetStatus that has a non-null _additionalHit. If that hit type
        /// lacks _damageMultiplier, it stops and returns false rather than trying later components.
        /// </summary>
        private static bool Bind(Item item)
        {
            AbilityComponent[] components;
            try
            {
                components = item.GetComponentsInChildren<AbilityComponent>(true);
            }
            catch (Exception e)
            {
                D.Warn("[GLACIER] 遍历能力组件失败: " + e.Message);
                return false;
            }
            if (components == null) return false;

            for (int i = 0; i < components.Length; i++)
            {
                var component = components[i];
                if (component == null) continue;
                var status = component.ability as AdditionalHitByTargetStatus;
                if (status == null) continue;
                object hit = GearMod.ReadField(status, "_additionalHit");
                if (hit == null) continue;
                var f = AccessTools.Field(hit.GetType(), "_damageMultiplier");
                if (f == null)
                {
                    D.Warn("[GLACIER] 找不到 HitInfo._damageMultiplier");
                    return false;
                }
                _hitInfo = hit;
                _fMult = f;
                D.Line($"[GLACIER] 已绑定 AdditionalHitByTargetStatus（附伤倍率原值 {f.GetValue(hit)?.ToString()}）");
                return true;
            }
            D.Warn("[GLACIER] prefab 上没找到 AdditionalHitByTargetStatus —— 加成不会生效");
            return false;
        }

        /// <summary>
        /// Resets _applied, _lastCount and _dirty so that a later holding Tick writes afresh. It
        /// also writes BaseMultiplier back into the bound hit, ignoring any error.
        /// </summary>
        private static void Restore()
        {
            _applied = false;
            _lastCount = -1;
            _dirty = false;
            try
            {
                if (_fMult != null && _hitInfo != null) _fMult.SetValue(_hitInfo, BaseMultiplier);
            }
            catch { }
        }
    }

    /// <summary>AdditionalHitByTargetStatus.Instance::OnOwnerGaveDamage 前兜底写入附伤倍率。</summary>
    internal static class Patch_AdditionalHitByTargetStatus_Instance
    {
        /// <summary>
        /// Resolves the nested Instance type and its OnOwnerGaveDamage method, then attaches
        /// Prefix. If any lookup fails, it logs and leaves the game method unpatched.
        /// </summary>
        internal static void Install(Harmony h)
        {
            try
            {
                var tInst = AccessTools.Inner(typeof(AdditionalHitByTargetStatus), "Instance");
                if (tInst == null)
                {
                    D.Err("[GLACIER] 找不到 AdditionalHitByTargetStatus.Instance —— 现场写入未安装");
                    return;
                }
                var mTarget = AccessTools.Method(tInst, "OnOwnerGaveDamage");
                if (mTarget == null)
                {
                    D.Err("[GLACIER] 找不到 Instance.OnOwnerGaveDamage —— 现场写入未安装");
                    return;
                }
                // Looked up with an object parameter so the same Prefix matches the nested type
                // without referring to it directly.
                var mPre = AccessTools.Method(typeof(Patch_AdditionalHitByTargetStatus_Instance), nameof(Prefix), new[] { typeof(object) });
                if (mPre == null)
                {
                    D.Err("[GLACIER] 找不到 Prefix 方法 —— 现场写入未安装");
                    return;
                }
                h.Patch(mTarget, prefix: new HarmonyMethod(mPre));
                D.Line("[GLACIER][PATCHED] AdditionalHitByTargetStatus.Instance::OnOwnerGaveDamage（现场兜底写入倍率）");
            }
            catch (Exception e) { D.Err("[GLACIER] 安装现场写入补丁失败: " + e); }
        }

        /// <summary>
        /// Runs before the original method body, and only while the item is held and a new value is
        /// pending.
        /// </summary>
        private static void Prefix(object __instance)
        {
            if (__instance == null) return;
            if (!GlacierBreakerMod.Armed || !GlacierBreakerMod.Dirty) return;
            GlacierBreakerMod.ApplyFromInstance(__instance);
        }
    }

    /// <summary>石猴分身与残影的挥击伤害视为本体：攻击类型 Additional → Melee。</summary>
    internal static class Patch_StoneMonkeyBunshin_AsOwner
    {
        /// <summary>
        /// Limits each memo set; once a set is full, new ids are not recorded and get re-examined
        /// on each run.
        /// </summary>
        private const int MemoCap = 4096;
        private static FieldInfo _fHitInfo;
        private static FieldInfo _fType;
        /// <summary>
        /// _mk holds SweepAttack instance ids already retyped, and _no holds ids judged unrelated;
        /// both skip all work on later runs.
        /// </summary>
        private static readonly HashSet<int> _mk = new HashSet<int>();
        private static readonly HashSet<int> _no = new HashSet<int>();

        /// <summary>
        /// Patches SweepAttack.Run(Character) only if the _hitInfo and HitInfo._type fields are
        /// also found, because Prefix depends on both.
        /// </summary>
        internal static void Install(Harmony h)
        {
            try
            {
                var mRun = AccessTools.Method(typeof(Characters.Operations.Attack.SweepAttack), "Run", new[] { typeof(Character) });
                if (mRun == null)
                {
                    D.Err("[SMK] 找不到 SweepAttack::Run —— 分身伤害改写未安装");
                    return;
                }
                var mPre = AccessTools.Method(typeof(Patch_StoneMonkeyBunshin_AsOwner), nameof(Prefix),
                    new[] { typeof(Characters.Operations.Attack.SweepAttack), typeof(Character) });
                if (mPre == null)
                {
                    D.Err("[SMK] 找不到 Prefix —— 分身伤害改写未安装");
                    return;
                }
                _fHitInfo = AccessTools.Field(typeof(Characters.Operations.Attack.SweepAttack), "_hitInfo");
                _fType = AccessTools.Field(typeof(Characters.Operations.HitInfo), "_type");
                if (_fHitInfo == null || _fType == null)
                {
                    D.Err("[SMK] 反射不到 _hitInfo/_type —— 分身伤害改写未安装");
                    return;
                }
                h.Patch(mRun, prefix: new HarmonyMethod(mPre));
                D.Line("[SMK][PATCHED] SweepAttack::Run（石猴分身伤害视为本体：Additional → Melee）");
            }
            catch (Exception e) { D.Err("[SMK] 安装失败: " + e); }
        }

        /// <summary>
        /// Removes Unity's "(Clone)" marker from instantiated object names; null or empty input
        /// gives "".
        /// </summary>
        private static string Strip(string n)
        {
            if (string.IsNullOrEmpty(n)) return "";
            return n.Replace("(Clone)", "").Trim();
        }

        /// <summary>
        /// Needs both substrings, ignoring case.
        /// </summary>
        private static bool IsBunshin(string n)
        {
            if (string.IsNullOrEmpty(n)) return false;
            return n.IndexOf("StoneMonkey", StringComparison.OrdinalIgnoreCase) >= 0
                && n.IndexOf("Bunshin", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// An attack counts as a clone attack if its own name or its owner's name matches
        /// IsBunshin. Otherwise it falls back to the minion check. For either kind, the HitInfo
        /// attack type becomes Melee and the id is memoised so the write is not repeated.
        /// </summary>
        private static void Prefix(Characters.Operations.Attack.SweepAttack __instance, Character owner)
        {
            if (__instance == null || _fHitInfo == null) return;
            int id = __instance.GetInstanceID();
            if (_no.Contains(id) || _mk.Contains(id)) return;

            string self = Strip(__instance.name);
            string ownerName = owner != null ? Strip(owner.name) : "";
            bool bunshin = IsBunshin(self) || IsBunshin(ownerName);
            // The minion check runs only when the clone test failed, so a match on both is treated
            // as a clone.
            bool minion = !bunshin && GenieMinionCritFx.IsMinionObj(__instance.transform);
            if (!bunshin && !minion)
            {
                if (_no.Count < MemoCap) _no.Add(id);
                return;
            }

            try
            {
                object hitInfo = _fHitInfo.GetValue(__instance);
                // A null hit info returns without memoising, so the instance is checked again on
                // its next run.
                if (hitInfo == null) return;
                _fType.SetValue(hitInfo, Damage.AttackType.Melee);
                if (_mk.Count < MemoCap) _mk.Add(id);
                if (minion)
                {
                    // Minion retypes are logged only when NoteTypeFix returns true; clone
                    // takeovers log once under their own key.
                    if (GenieMinionCritFx.NoteTypeFix())
                        D.Line("[MC] 残影挥击: Additional → Melee（" + self + "）");
                }
                else if (D.Once("smk_bunshin_taken"))
                {
                    D.Line("[SMK] 分身挥击已接管为本体伤害：" + self + (IsBunshin(ownerName) ? "（owner=" + ownerName + "）" : ""));
                }
            }
            catch (Exception e)
            {
                if (D.Once("smk_err")) D.Err("[SMK] 改写异常：" + e.Message);
            }
        }
    }

    /// <summary>替换技完美防卫后补挂「完美格挡」技能变体。</summary>
    internal static class Patch_Spartan_SwapJustGuard
    {
        /// <summary>
        /// Ability pieces cached for the weapon whose instance id is _wId; int.MinValue means no
        /// weapon has been seen yet.
        /// </summary>
        private static AbilityComponent _guardChange;
        private static AbilityComponent _justChange;
        private static int _wId = int.MinValue;
        private static int _log;
        private static int _err;

        internal static void Install(Harmony h)
        {
            try
            {
                var tGuard = typeof(GuardChainAction);
                var mTake = AccessTools.Method(tGuard, "OnTakeDamage", new[] { typeof(Damage).MakeByRefType() });
                var mPost = AccessTools.Method(typeof(Patch_Spartan_SwapJustGuard), nameof(Postfix), new[] { tGuard, typeof(bool) });
                if (mTake == null || mPost == null)
                {
                    D.Err($"[SPTN-JG] 缺件 —— 替换技完美防卫补变体未装（target={mTake != null}, post={mPost != null}）");
                    return;
                }
                h.Patch(mTake, postfix: new HarmonyMethod(mPost));
                D.Line("[SPTN-JG][PATCHED] GuardChainAction::OnTakeDamage（替换技完美防卫 → 补挂「完美格挡」技能变体）");
            }
            catch (Exception e) { D.Err("[SPTN-JG] Install 异常: " + e); }
        }

        /// <summary>
        /// After OnTakeDamage returns true on a Guard-type action whose owner is alive, it finds
        /// the owner's polymorph-or-current weapon. It then removes the Guard variant ability, if
        /// one was found, and adds the JustGuard variant.
        /// </summary>
        private static void Postfix(GuardChainAction __instance, bool __result)
        {
            try
            {
                if (!__result || __instance == null) return;
                if (__instance.type != Action.Type.Guard) return;     // 只动防卫动作
                var owner = __instance.owner;
                if (owner == null || !owner.liveAndActive) return;

                var pc = owner.playerComponents;
                var wi = pc != null ? pc.inventory.weapon : null;
                var w = wi != null ? wi.polymorphOrCurrent : null;
                if (w == null) return;

                int id = w.GetInstanceID();
                // A different weapon id drops both cached pieces so Scan looks at the new weapon.
                if (id != _wId) { _wId = id; _guardChange = null; _justChange = null; }  // 武器换了 → 重扫
                // Until a JustGuard piece is found, every successful guard rescans the weapon.
                if (_justChange == null) Scan(w);
                if (_justChange == null) return;

                if (_guardChange != null) owner.ability.Remove(_guardChange.ability);
                owner.ability.Add(_justChange.ability);
                if (_log < 8)
                {
                    _log++;
                    D.Line($"[SPTN-JG] 替换技完美防卫：技能已换成「完美格挡」变体（{(_guardChange != null ? "Guard 变体已卸" : "⚠ 未找到 Guard 变体")}）");
                }
            }
            catch (Exception e)
            {
                // Only the first three exceptions are logged.
                if (_err++ < 3) D.Err("[SPTN-JG] 异常: " + e);
            }
        }

        /// <summary>
        /// "JustGuard" is tested first because such names also contain "Guard". A later match
        /// overwrites an earlier one, so the last piece of each kind wins. This method never clears
        /// the cache; the caller does that on a weapon change.
        /// </summary>
        private static void Scan(Weapon w)
        {
            try
            {
                var pieces = w.GetComponentsInChildren<ChangeActionComponent>(true);
                if (pieces == null) return;
                for (int i = 0; i < pieces.Length; i++)
                {
                    var p = pieces[i];
                    if (p == null) continue;
                    string go = p.gameObject.name;
                    if (go.IndexOf("JustGuard", StringComparison.Ordinal) >= 0) _justChange = p;
                    else if (go.IndexOf("Guard", StringComparison.Ordinal) >= 0) _guardChange = p;
                }
            }
            catch (Exception e) { if (D.Once("sptn_jg_scan")) D.Err("[SPTN-JG] 扫描异常: " + e.Message); }
        }
    }

    /// <summary>格挡期间可移动：守卫动作 Motion 的 _blockMovement 改为 false。</summary>
    internal static class Patch_Spartan_GuardMove
    {
        private static FieldInfo _fProp;
        private static FieldInfo _fBlockMove;
        private static FieldInfo _fSerCd;
        private static int _log;

        /// <summary>
        /// Requires _justGuardProportion to exist as well as the Awake method, the Postfix and
        /// _blockMovement; without all four nothing is patched.
        /// </summary>
        internal static void Install(Harmony h)
        {
            try
            {
                var tg = typeof(GuardChainAction);
                var mAwake = AccessTools.Method(tg, "Awake", Type.EmptyTypes);
                var mPost = AccessTools.Method(typeof(Patch_Spartan_GuardMove), nameof(Postfix), new[] { tg });
                _fProp = AccessTools.Field(tg, "_justGuardProportion");
                _fBlockMove = AccessTools.Field(typeof(Characters.Actions.Motion), "_blockMovement");
                if (mAwake == null || mPost == null || _fProp == null || _fBlockMove == null)
                {
                    D.Err($"[SPTN] GuardChainAction 缺件 —— 格挡期间可移动未生效" +
                          $"（awake={mAwake != null}, post={mPost != null}, prop={_fProp != null}, blockMove={_fBlockMove != null}）");
                    return;
                }
                h.Patch(mAwake, postfix: new HarmonyMethod(mPost));
                D.Line("[SPTN][PATCHED] GuardChainAction::Awake（格挡期间可移动：守卫 Motion 的 _blockMovement = false）");
            }
            catch (Exception e) { D.Err("[SPTN] Install 异常: " + e); }
        }

        /// <summary>
        /// Acts on guard actions either found under a Spartan ancestor or whose cooldown suggests
        /// the guard variant. After calling Patch_Spartan_SkillVariantFixes.ApplyFromCharacter, it
        /// sets _blockMovement to false on each motion.
        /// </summary>
        private static void Postfix(GuardChainAction __instance)
        {
            try
            {
                if (__instance == null || _fBlockMove == null) return;
                bool sptn = IsSpartanGuardAction(__instance, out var root);
                float cd = CooldownOf(__instance);
                // Exclusive bounds: a cooldown of 0.5 qualifies, while 0.4, 0.7 and the -1 failure
                // value do not.
                bool guardVariant = cd > 0.40f && cd < 0.70f;
                if (!sptn && !guardVariant) return;
                Patch_Spartan_SkillVariantFixes.ApplyFromCharacter(__instance.transform);

                var motions = __instance.motions;
                if (motions == null || motions.Length == 0) return;
                int patched = 0, total = 0;
                for (int i = 0; i < motions.Length; i++)
                {
                    var m = motions[i];
                    if (m == null) continue;
                    total++;
                    object block = _fBlockMove.GetValue(m);
                    // A value that is not a bool is also overwritten with false.
                    if (!(block is bool) || (bool)block)
                    {
                        _fBlockMove.SetValue(m, false);
                        patched++;
                    }
                }
                if (total == 0) return;
                if (_log < 12)
                {
                    _log++;
                    D.Line($"[SPTN] {(string.IsNullOrEmpty(root) ? "防御动作" : root + " 防御")}：格挡期间可移动（Motion {total} 个，本次改写 {patched} 个，时长/完美窗口/冷却保持原版）");
                }
            }
            catch (Exception e)
            {
                if (D.Once("sptn_move_post")) D.Err("[SPTN] GuardMove Postfix 异常: " + e);
            }
        }

        /// <summary>
        /// The action's own object name must start with "Guard". It then checks up to six
        /// ancestors, cutting each name at "(Clone)", and returns true on the first name starting
        /// with "Spartan", which it reports as root.
        /// </summary>
        private static bool IsSpartanGuardAction(GuardChainAction inst, out string root)
        {
            root = null;
            var t = inst.transform;
            if (t == null) return false;
            if (!t.name.StartsWith("Guard", StringComparison.Ordinal)) return false;
            t = t.parent;
            for (int i = 0; i < 6 && t != null; t = t.parent, i++)
            {
                var n = t.name;
                int p = n.IndexOf("(Clone)", StringComparison.Ordinal);
                if (p >= 0) n = n.Substring(0, p);
                if (n.StartsWith("Spartan", StringComparison.Ordinal)) { root = n; return true; }
            }
            return false;
        }

        /// <summary>
        /// Reads CooldownSerializer._cooldownTime by reflection, with the field looked up once and
        /// cached. It returns -1 when there is no cooldown, the field is missing or the value is
        /// not a float.
        /// </summary>
        private static float CooldownOf(GuardChainAction inst)
        {
            var cd = inst.cooldown;
            if (cd == null) return -1f;
            if (_fSerCd == null) _fSerCd = AccessTools.Field(typeof(Characters.Cooldowns.CooldownSerializer), "_cooldownTime");
            if (_fSerCd == null) return -1f;
            var v = _fSerCd.GetValue(cd);
            return v is float f ? f : -1f;
        }
    }
}
