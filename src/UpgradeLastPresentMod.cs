/*
 * Turns a kill-triggered bomb upgrade into a stockpile. Harmony prefixes swallow the upgrade's
 * kill trigger and add one stack per kill, and pressing Q releases one bomb at the player's feet
 * whose damage and size grow with the stack count. Release sets a pending multiplier only around
 * the bomb's own Spawn call, so the Spawn postfix scales just that bomb's AttackDamage components
 * and turns off its self-targeting. After the bomb's sweep runs, the player-body bit is stripped
 * from its filter and hits are resolved here against enemies in its collider or in a scaled
 * circle. FrameUpdate must run every frame: it notices equip and unequip, reads stacks from the
 * save once per session, re-finds the ability and keeps a stack-count icon on the player. Stacks
 * are written to the platform save on checkpoint saves, reset on load and cleared on a new run,
 * and a 4-second window after each release gates the diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using Characters;
using Characters.Abilities;
using Characters.Gear.Upgrades;
using Characters.Operations;
using Characters.Operations.Attack;
using Characters.Operations.Summon;
using Characters.Player;
using HarmonyLib;
using Plugins.Common;
using UnityEngine;
using Level;
using Singletons;

namespace ZalmeZo
{
    /// <summary>
    /// All state is static and shared by the Harmony hooks, the per-frame call and the save hooks,
    /// so every field below may be read from any of them.
    /// </summary>
    internal static class UpgradeLastPresentMod
    {
        /// <summary>
        /// Hard cap on stored stacks. At 200 stacks a release deals ×41 damage (1 + 0.2 × 200) and
        /// the bomb is scaled ×11 (1 + 0.05 × 200).
        /// </summary>
        internal const int MaxStacks = 200;
        internal const string MaxStacksText = "200";
        /// <summary>
        /// The damage multiplier is 1 + 0.20 × stacks, so 5 stacks give ×2.0.
        /// </summary>
        internal const double DamageBonusPerStack = 0.20;
        /// <summary>
        /// The size multiplier is 1 + 0.05 × stacks, so 5 stacks give ×1.25; it scales both the
        /// spawned transform and the fallback circle.
        /// </summary>
        internal static readonly double SizePerStack = 0.05;
        /// <summary>
        /// Base radius of the circle DoBombAoe uses when there is no collider or the collider finds
        /// nothing; it is multiplied by _liveSizeMult, so 10 stacks give 2.5 × 1.5 = 3.75.
        /// </summary>
        private const float RoundnessRadius = 2.5f;
        /// <summary>
        /// Set by each Release and kept until the next one, so the circle radius always reflects
        /// the most recent release.
        /// </summary>
        private static float _liveSizeMult = 1f;
        /// <summary>
        /// Key passed to the platform data's GetInt and SetInt for the persisted stack count.
        /// </summary>
        private const string SaveKey = "Save/DM_LastPresentBombs";

        /// <summary>
        /// Diagnostics count as off when the config entry was never bound.
        /// </summary>
        private static bool DiagOn
        {
            get { return Diag != null && Diag.Value; }
        }
        /// <summary>
        /// The captured trigger ability. Reference identity with it is the fast test in
        /// IsLastPresentAbility, and it is cleared on load and on a new run so that TakeOver
        /// captures the new one.
        /// </summary>
        private static OperationByTrigger _ability;
        /// <summary>
        /// Cached from the first matching upgrade; FindIcon is the fallback when this is still
        /// null.
        /// </summary>
        private static Sprite _icon;
        /// <summary>
        /// Holds the icon ability only after the game has attached it; SyncIcon creates a new one
        /// whenever this is null or belongs to another player.
        /// </summary>
        private static ModLastPresentIcon _iconAbility;
        /// <summary>
        /// Current stack count, kept in the range 0 to MaxStacks.
        /// </summary>
        private static int _stacks;
        /// <summary>
        /// Set while the item is seen equipped. The unequip reset in FrameUpdate only fires when
        /// this is set, so stacks read from a save are not wiped before the item shows up.
        /// </summary>
        private static bool _armed;
        /// <summary>
        /// Seconds of unscaled time the item has been missing; reset to 0 on every frame it is
        /// equipped.
        /// </summary>
        private static float _unequipped;
        /// <summary>
        /// Non-zero only while Release is inside Spawn or the operations' Run; SpawnPostfix does
        /// nothing when it is 1 or below.
        /// </summary>
        private static float _pendingMult;
        private static int _pendingStacks;   // 配套：这一次生成来自几层（诊断用）
        /// <summary>
        /// Caps how many informational lines are logged; each call site compares it against its own
        /// small limit.
        /// </summary>
        private static int _log;
        private static int _err;             // 异常日志封顶

        // 测伤害诊断开关
        internal static ConfigEntry<bool> Diag;
        /// <summary>
        /// Time.time at which the diagnostic window after a release ends; 0 means no window is
        /// open.
        /// </summary>
        private static float _liveUntil;     // 本发汇总样本
        private static int _liveStacks;
        /// <summary>
        /// Smallest and largest scaled damage across the last spawned bomb's AttackDamage
        /// components; both stay 0 when none were scaled.
        /// </summary>
        private static int _liveMin;
        private static int _liveMax;
        /// <summary>
        /// Counts every damage event OnHealthTakeDamage sees inside the window, whether it was
        /// logged or not.
        /// </summary>
        private static int _liveOther;
        // 本发自结算命中汇总
        private static int _aoeHits;
        /// <summary>
        /// Sum of health actually lost by targets during self-resolution in the current window.
        /// </summary>
        private static double _aoeTotal;
        // 探针用的可复用容器（按全掩码试一把，看 6 格内到底有没有东西）
        private static List<Character> _probe;
        private static int _dmgLog;          // 命中判定快照（每发最多几条）
        private static int _allLog;          // 全来源命中样本（每发最多几条）
        /// <summary>
        /// Release point of the current bomb. The proximity checks compare squared distance against
        /// 36, which is 6 units.
        /// </summary>
        private static UnityEngine.Vector3 _livePos;
        private static UnityEngine.Transform _liveRoot;   // 本发炸弹的根对象（Spawn 后钉住）
        private static bool _diagBanner;     // 首次启用诊断时打的横幅
        // SweepAttack 里命中判定要用的反射缓存
        private static FieldInfo _fDetector, _fLayer, _fAllyBody, _fSelfTarget, _fFilter, _fFilterMask, _fCollider, _fMaxHits, _fAttackDamage, _fHitInfo;
        /// <summary>
        /// The sweep's owner property, read through reflection so DoBombAoe can build damage from
        /// the owner's stats.
        /// </summary>
        private static PropertyInfo _pOwner;
        private static List<Character> _targets;             // 只伤敌人（自结算）用的可复用容器
        /// <summary>
        /// Caps the self-resolution summary lines per release at 5.
        /// </summary>
        private static int _aoeLog;
        /// <summary>
        /// Caps the detection-layer snapshot lines per release at 8.
        /// </summary>
        private static int _segLog;
        /// <summary>
        /// Bit 9, 0x200. It is removed from the bomb sweep's filter mask so the sweep's own
        /// detection leaves the player out.
        /// </summary>
        internal const int PlayerBodyMask = 1 << 9;    // 玩家身体
        /// <summary>
        /// Bit 10, 0x400. Self-resolution only runs when the filtered mask still contains this bit.
        /// </summary>
        internal const int MonsterBodyMask = 1 << 10;   // 怪物身体（炸弹只会打到这个）
        /// <summary>
        /// Field on SummonOperationRunner holding the runner prefab; Release spawns from it
        /// directly and IsLastPresentAbility checks its name.
        /// </summary>
        private static FieldInfo _fRunner;
        /// <summary>
        /// True once the stack count for this session is known, from the save or from gameplay.
        /// While false, FrameUpdate keeps calling PollFromSave.
        /// </summary>
        private static bool _loaded;

        /// <summary>
        /// Each patch and reflection lookup is independent: a missing target is logged and skipped,
        /// and only an exception aborts the remaining steps.
        /// </summary>
        internal static void Install(Harmony h)
        {
            try
            {
                // Without this prefix, kills run the original OnTriggered unchanged and no stacks
                // accrue.
                MethodInfo target = AccessTools.Method(typeof(OperationByTrigger.Instance), "OnTriggered", Type.EmptyTypes);
                MethodInfo prefix = typeof(UpgradeLastPresentMod).GetMethod("TriggerPrefix",
                    BindingFlags.NonPublic | BindingFlags.Static);
                if (target != null && prefix != null)
                {
                    // prefix 吃掉原版的 OnTriggered：不再每次击杀都把炸弹召唤出来
                    h.Patch(target, prefix: new HarmonyMethod(prefix));
                    D.Line("[PATCHED] OperationByTrigger+Instance::OnTriggered —— 最后的礼物：击杀存层（不再直接出炸弹）");
                }
                else
                {
                    D.Err("[LP] 找不到 OperationByTrigger.Instance::OnTriggered —— 击杀不会加层");
                }

                // 1 层 = 炸弹的伤害 +20%：Spawn 生成出的 AttackDamage 组件按倍率缩放
                MethodInfo spawn = AccessTools.Method(typeof(OperationRunner), "Spawn", Type.EmptyTypes);
                MethodInfo spawnPostfix = typeof(UpgradeLastPresentMod).GetMethod("SpawnPostfix",
                    BindingFlags.NonPublic | BindingFlags.Static);
                if (spawn != null && spawnPostfix != null)
                {
                    h.Patch(spawn, postfix: new HarmonyMethod(spawnPostfix));
                    D.Line("[PATCHED] OperationRunner::Spawn —— 最后的礼物：炸弹伤害 ×(1+层数) / 只伤敌人");
                }
                else
                {
                    // Spawn 没打上 => 伤害倍率与「只伤敌人」两件事都不会生效
                    D.Err("[LP] 找不到 OperationRunner::Spawn —— 伤害倍率与只伤敌人都不会生效");
                }

                // 升级物品挂到角色上时接管 OperationByTrigger
                MethodInfo attach = AccessTools.Method(typeof(UpgradeObject), "Attach", new Type[] { typeof(Character) });
                MethodInfo attachPrefix = typeof(UpgradeLastPresentMod).GetMethod("AttachPrefix",
                    BindingFlags.NonPublic | BindingFlags.Static);
                if (attach != null && attachPrefix != null)
                {
                    // A void prefix never skips the original, so Attach still runs normally; the
                    // prefix only records the ability through TakeOver.
                    h.Patch(attach, prefix: new HarmonyMethod(attachPrefix));
                }
                else
                {
                    D.Err("[LP] 找不到 UpgradeObject::Attach —— 最后的礼物不会被接管");
                }

                // 存档层：Save = 进检查点/撤离；LoadFromSave = 读档进游戏
                MethodInfo save = AccessTools.Method(typeof(LevelManager), "Save", Type.EmptyTypes);
                MethodInfo savePost = typeof(UpgradeLastPresentMod).GetMethod("OnGameSaved",
                    BindingFlags.NonPublic | BindingFlags.Static);
                // The save and load hooks are patched silently. If either is missing, stacks are
                // simply not written at checkpoints or not rolled back on load.
                if (save != null && savePost != null) h.Patch(save, postfix: new HarmonyMethod(savePost));
                MethodInfo load = AccessTools.Method(typeof(LevelManager), "LoadFromSave", Type.EmptyTypes);
                MethodInfo loadPost = typeof(UpgradeLastPresentMod).GetMethod("OnGameLoaded",
                    BindingFlags.NonPublic | BindingFlags.Static);
                if (load != null && loadPost != null) h.Patch(load, postfix: new HarmonyMethod(loadPost));

                // 命中判定层反射缓存
                _fDetector = typeof(SweepAttack).GetField("_collisionDetector",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                // The nested field lookups use the detector field's declared type, so they resolve
                // against whatever type that field has.
                if (_fDetector != null)
                {
                    Type td = _fDetector.FieldType;
                    _fLayer = td.GetField("_layer", BindingFlags.NonPublic | BindingFlags.Instance);
                    _fSelfTarget = td.GetField("_selfTarget", BindingFlags.NonPublic | BindingFlags.Instance);
                    _fFilter = td.GetField("_filter", BindingFlags.NonPublic | BindingFlags.Instance);
                    _fCollider = td.GetField("_collider", BindingFlags.NonPublic | BindingFlags.Instance);
                    _fMaxHits = td.GetField("_maxHits", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (_fFilter != null)
                        _fFilterMask = _fFilter.FieldType.GetField("layerMask",
                            BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                }
                _pOwner = typeof(SweepAttack).GetProperty("owner", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                _fAllyBody = typeof(TargetLayer).GetField("_allyBody",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                // Without these three members, OnSweepRunPost cannot strip the player bit, so
                // alsoMask stays -1 and DoBombAoe is never reached.
                if (_fDetector == null || _fFilter == null || _fFilterMask == null)
                    D.Err("[LP] 目标层反射缺件 —— 「只伤敌人」不会生效");

                // 炸弹 prefab 挂在 SummonOperationRunner._operationRunner 上
                _fRunner = typeof(SummonOperationRunner).GetField("_operationRunner",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            }
            catch (Exception ex) { D.Err("[LP] 安装失败：" + ex); }
        }

        // ---- 接管 OperationByTrigger --------------------------------------------

        private static void AttachPrefix(UpgradeObject __instance)
        {
            try
            {
                if (__instance == null) return;
                // Attach can fire for any upgrade; TakeOver returns false for every one whose name
                // does not match.
                TakeOver(__instance, log: true);
            }
            catch (Exception ex) { if (_err++ < 3) D.Err("[LP] AttachPrefix 异常：" + ex.Message); }
        }

        // 找到这件升级里带召唤体的 OperationByTrigger：升级名里要有 TheLastPresent
        private static bool TakeOver(UpgradeObject u, bool log)
        {
            if (u == null) return false;
            string uname = u.name;
            // An ordinal substring test on the object name, so names with extra text before or
            // after the marker still match.
            if (string.IsNullOrEmpty(uname) || uname.IndexOf("TheLastPresent", StringComparison.Ordinal) < 0)
                return false;
            if (_icon == null)
            {
                // Errors while reading the icon are ignored; FindIcon covers the case later.
                try { _icon = u.icon; } catch { }
            }
            UpgradeObject src = u;
            // Passing true includes inactive children, so ability components on disabled objects
            // are found too.
            AbilityComponent[] comps = src.GetComponentsInChildren<AbilityComponent>(true);
            for (int i = 0; i < comps.Length; i++)
            {
                AbilityComponent c = comps[i];
                if (c == null) continue;
                OperationByTrigger abi = c.ability as OperationByTrigger;
                if (abi == null || abi.operations == null || abi.operations.Length == 0) continue;
                // 操作列表里真的有召唤体
                bool hasRunner = false;
                for (int k = 0; k < abi.operations.Length; k++)
                {
                    // Only an OperationByTrigger that has a summon runner among its operations
                    // counts as the bomb ability.
                    if (abi.operations[k] is SummonOperationRunner) { hasRunner = true; break; }
                }
                if (!hasRunner) continue;
                // The first qualifying ability wins; any later ones on the same upgrade are
                // ignored.
                _ability = abi;
                if (log) { if (_log++ < 3) D.Line("[LP] 已接管「最后的礼物」：击杀敌人 → 炸弹库存 +1（原版击杀出炸弹已关闭）"); }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns at once if the cached ability still has operations. Otherwise it rescans the
        /// player's upgrades with TakeOver, which is how the ability is recovered after
        /// OnGameLoaded or OnNewRun cleared it. FrameUpdate calls this every frame while the item
        /// is equipped, so the scan repeats until it succeeds.
        /// </summary>
        private static bool EnsureAbility(Character p)
        {
            try
            {
                if (_ability != null && _ability.operations != null && _ability.operations.Length > 0) return true;
                if (p == null || p.playerComponents == null || p.playerComponents.inventory == null) return false;
                UpgradeInventory ui = p.playerComponents.inventory.upgrade;
                if (ui == null) return false;
                List<UpgradeObject> all = ui.upgrades;
                for (int i = 0; i < all.Count; i++)
                    if (TakeOver(all[i], log: false)) { D.Line("[LP] 重新接管到「最后的礼物」（读档 / 换场景后）"); return true; }
            }
            catch (Exception ex) { if (_err++ < 3) D.Err("[LP] EnsureAbility 异常：" + ex.Message); }
            return false;
        }

        // OperationByTrigger+Instance::OnTriggered()，返回 false = 跳过原版
        private static bool TriggerPrefix(OperationByTrigger.Instance __instance)
        {
            try
            {
                // A null instance or missing owner lets the original run, so that kill spawns a
                // bomb as usual instead of adding a stack.
                if (__instance == null) return true;

                OperationByTrigger abi = __instance.ability;
                // Every other OperationByTrigger in the game passes through untouched.
                if (!IsLastPresentAbility(abi)) return true;   // 其它 OperationByTrigger 原样

                // Re-caches the ability when it was recognised by prefab name rather than by
                // identity, for example right after a load.
                if (!ReferenceEquals(_ability, abi)) _ability = abi;
                Character owner = __instance.owner;
                if (owner == null) return true;
                int before = _stacks;
                // AddStacks refreshes the icon as part of its own work.
                AddStacks(1, owner);   // 击杀 +1（AddStacks 内部把图标也刷新了）
                if (_stacks != before)
                    if (_log++ < 8) D.Line("[LP] 击杀 → 炸弹库存 +1（共 " + _stacks + " 颗）");
                // Returns false even when the count is already at 200, so at the cap kills neither
                // add stacks nor spawn bombs.
                return false;
            }
            catch (Exception ex) { if (_err++ < 3) D.Err("[LP] TriggerPrefix 异常：" + ex.Message); return true; }
        }

        /// <summary>
        /// Two tests decide. The first is identity with the captured ability. The second is any
        /// summon operation whose runner prefab name contains TheLastPresent, which works before
        /// TakeOver has run.
        /// </summary>
        private static bool IsLastPresentAbility(OperationByTrigger abi)
        {
            if (abi == null) return false;
            if (_ability != null && ReferenceEquals(abi, _ability)) return true;
            try
            {
                CharacterOperation[] ops = abi.operations;
                if (ops == null) return false;
                for (int i = 0; i < ops.Length; i++)
                {
                    SummonOperationRunner sr = ops[i] as SummonOperationRunner;
                    // If _fRunner was not resolved, only the identity test can succeed.
                    if (sr == null || _fRunner == null) continue;
                    UnityEngine.Object res = _fRunner.GetValue(sr) as UnityEngine.Object;
                    if (res != null && res.name != null && res.name.IndexOf("TheLastPresent", StringComparison.Ordinal) >= 0)
                        return true;
                }
            }
            catch { }
            return false;
        }

        // OperationRunner::Spawn() 的结果：按层数放大这颗炸弹的所有 AttackDamage
        private static void SpawnPostfix(OperationRunner __instance, OperationRunner __result)
        {
            try
            {
                // Returns for every spawn outside Release, where _pendingMult is 0. Inside Release
                // it is at least 1.2, because a release needs one stack.
                if (_pendingMult <= 1f || __result == null) return;
                // Pins the root so IsOurBomb can tell this bomb's sweeps apart from others.
                _liveRoot = __result.transform;   // 给判定层诊断找"哪次判定属于我们的炸弹"用
                int touched = 0;
                string parts = "";
                // gotMin starts at int.MaxValue so the first scaled component always sets it.
                int curMin = 0, curMax = 0, gotMin = int.MaxValue, gotMax = 0;
                AttackDamage[] drs = __result.GetComponentsInChildren<AttackDamage>(true);
                // The base comes from the prefab component at the same index, so scaling does not
                // compound when the spawned object already carries scaled values. When the prefab
                // has fewer components, the clone's own values are used.
                AttackDamage[] srcs = __instance != null ? __instance.GetComponentsInChildren<AttackDamage>(true) : null;
                for (int i = 0; i < drs.Length; i++)
                {
                    AttackDamage d = drs[i];
                    if (d == null) continue;
                    int bmin = d.minAttackDamage, bmax = d.maxAttackDamage;
                    if (srcs != null && i < srcs.Length && srcs[i] != null)
                    { bmin = srcs[i].minAttackDamage; bmax = srcs[i].maxAttackDamage; }   // 原始 prefab 值，倍率不叠
                    // Example: 3 stacks give ×1.6, so a base of 10~15 becomes 16~24. Max(1, …)
                    // keeps each bound at least 1.
                    d.minAttackDamage = Mathf.Max(1, Mathf.RoundToInt(bmin * _pendingMult));
                    d.maxAttackDamage = Mathf.Max(1, Mathf.RoundToInt(bmax * _pendingMult));
                    if (touched == 0) { curMin = d.minAttackDamage; curMax = d.maxAttackDamage; }
                    if (d.minAttackDamage < gotMin) gotMin = d.minAttackDamage;
                    if (d.maxAttackDamage > gotMax) gotMax = d.maxAttackDamage;
                    parts += (touched > 0 ? "；" : "") + "段" + i + " " + bmin + "~" + bmax + " → " + d.minAttackDamage + "~" + d.maxAttackDamage;
                    touched++;
                }

                // 汇总行的区间只统计"本体伤害"的倍率
                _liveMin = touched > 0 ? gotMin : curMin;
                _liveMax = touched > 0 ? gotMax : curMax;
                // 顺手关掉炸弹的自伤判定
                int sweeps = DisableFriendlyHits(__result);

                // At most 5 spawn lines per release, since Release resets _dmgLog.
                if (DiagOn)
                    if (_dmgLog++ < 5) D.Line("[LPDMG] 炸弹生成：" + _pendingStacks + " 层 → 伤害 ×" + _pendingMult.ToString("0.#") + "；" + parts + "（" + touched + " 段）；关掉 " + sweeps + " 段自伤判定");
            }
            catch (Exception ex) { if (_err++ < 3) D.Err("[LP] SpawnPostfix 异常：" + ex.Message); }
        }

        // 关掉炸弹 SweepAttack 的自伤判定（判定器的 _selfTarget = false）。
        private static int DisableFriendlyHits(OperationRunner runner)
        {
            int n = 0;
            try
            {
                // Inactive sweeps are included, so detectors that become active later already have
                // self-targeting off.
                SweepAttack[] sws = runner.GetComponentsInChildren<SweepAttack>(true);
                for (int i = 0; i < sws.Length; i++)
                {
                    SweepAttack sw = sws[i];
                    if (sw == null) continue;
                    if (_fDetector == null || _fSelfTarget == null) continue;
                    object det = _fDetector.GetValue(sw);
                    if (det == null) continue;
                    _fSelfTarget.SetValue(det, false);
                    n++;
                }
            }
            catch (Exception ex) { if (_err++ < 3) D.Err("[LP] DisableFriendlyHits 异常：" + ex.Message); }
            return n;
        }


        // ---- 诊断：炸弹的目标层与判定框 ------

        // Health.TakeDamage：全来源样本
        internal static void OnHealthTakeDamage(Health h, ref Damage damage, double dealt)
        {
            try
            {
                // Purely diagnostic: it only counts and samples damage while diagnostics are on
                // and the 4-second window is open.
                if (!DiagOn) return;
                if (h == null || damage.@null) return;
                if (_liveUntil <= 0f || Time.time > _liveUntil) return;
                Character atk = null;
                try { atk = damage.attacker.character; } catch { }
                Character player = PlayerOrNull();
                // 都记一份样本（不限来源）
                double lb = damage.@base; string hn = "?";
                try { if (h.owner != null) hn = h.owner.name; } catch { }
                // Total multiplier of the sample, the product of the flat and percent multipliers.
                double lx = damage.multiplier * damage.percentMultiplier;
                // _allLog is shared with DoBombAoe's hit lines, which allow up to 24, so samples
                // logged here use up that budget.
                if (_allLog < 12)
                {
                    _allLog++;
                    string an = "?";
                    try { if (atk != null) an = atk.name; } catch { }
                    D.Line("[LPDMG][样本] " + an + " → " + hn + "：白字 " + lb.ToString("0.#") + " × " + lx.ToString("0.##") + " = " + damage.amount.ToString("0.#") + "，实扣 " + dealt.ToString("0.#") + "（区间 " + _liveMin + "~" + _liveMax + "）");
                }
                _liveOther++;
            }
            catch { }
        }

        // SweepAttack.Run：炸弹开始找目标 => 拍一次判定层
        internal static void OnSweepRun(SweepAttack sw)
        {
            try
            {
                // Diagnostic only. It logs at most 5 sweep starts per release, and only for sweeps
                // within 6 units of the release point.
                if (!DiagOn || sw == null) return;
                if (_liveUntil <= 0f || Time.time > _liveUntil) return;
                if (_dmgLog >= 5) return;   // 样本封顶（5 发炸弹就够判断）
                UnityEngine.Vector3 p = sw.transform.position;
                UnityEngine.Vector3 dd = p - _livePos;
                // 36 is 6 squared, so the squared distance can be compared without a square root.
                if (dd.sqrMagnitude > 36f) return;      // 离落点 6 格外的不算
                // Once a root is pinned, a nearby sweep must also belong to the bomb's hierarchy.
                if (_liveRoot != null && !IsOurBomb(sw.transform)) return;
                _dmgLog++;
                D.Line("[LPDMG] 炸弹判定启动：SweepAttack @ (" + p.x.ToString("0.0") + ", " + p.y.ToString("0.0") + ")，距落点 " + dd.magnitude.ToString("0.0") + " 格");
            }
            catch { }
        }

        // SweepAttack.Run() 返回后：本发炸弹去掉玩家身体层并自结算，再截目标层快照
        internal static void OnSweepRunPost(SweepAttack sw)
        {
            try
            {
                // This runs whether or not diagnostics are on, because the self-resolution below
                // is gameplay; only the logging from the DiagOn check onward is diagnostic.
                if (sw == null || _fDetector == null) return;
                if (_liveUntil <= 0f || Time.time > _liveUntil) return;
                bool ours = IsOurBomb(sw.transform);
                UnityEngine.Vector3 p = sw.transform.position - _livePos;
                bool nearOrig = p.sqrMagnitude <= 36f;
                // Sweeps that are only near the release point get logged but never changed,
                // because every change below requires ours.
                if (!ours && !nearOrig) return;
                object det = _fDetector.GetValue(sw);
                if (det == null) return;
                // -1 marks masks that were not touched, which the log shows as such.
                int alsoMask = -1, maskBefore = -1;
                object filt = _fFilter != null ? _fFilter.GetValue(det) : null;
                if (ours && filt != null && _fFilterMask != null)
                {
                    // Example: a mask of 0x600, bits 9 and 10, becomes 0x400 once the player bit
                    // is cleared.
                    maskBefore = ((UnityEngine.LayerMask)_fFilterMask.GetValue(filt)).value;
                    alsoMask = maskBefore & ~PlayerBodyMask;
                    if (alsoMask != maskBefore)
                    {
                        _fFilterMask.SetValue(filt, (UnityEngine.LayerMask)alsoMask);
                        _fFilter.SetValue(det, filt);   // 值类型：改拷贝必须写回
                    }
                }
                Character owner = null;
                try { owner = _pOwner != null ? _pOwner.GetValue(sw, null) as Character : null; } catch { }
                // 炸弹自结算：盒内敌人各扣一次
                int aoeHits = -1;
                // Self-resolution needs a positive mask that still contains the monster bit; a
                // mask of 0x200 alone becomes 0 and is skipped.
                if (ours && alsoMask > 0 && (alsoMask & MonsterBodyMask) != 0)
                {
                    aoeHits = DoBombAoe(sw, det, owner, alsoMask);
                    // 用完把判定层掩码清零
                    try
                    {
                        // After resolving, the filter mask is zeroed and written back the same
                        // way, so this detector's filter no longer selects any layer.
                        object filt2 = _fFilter.GetValue(det);
                        if (filt2 != null) { _fFilterMask.SetValue(filt2, (UnityEngine.LayerMask)0); _fFilter.SetValue(det, filt2); }
                    }
                    catch { }
                }

                // Everything below only builds a diagnostic snapshot, capped at 8 per release.
                if (!DiagOn) return;
                if (_segLog >= 8) return;
                _segLog++;

                // 谁放的炸弹（owner）
                string sn = "?"; int sl = -1;
                try { if (owner != null) { sn = owner.name; sl = owner.gameObject.layer; } } catch { }

                // 判定层
                bool allyBody = false, foeBody = false, allyProj = false, foeProj = false;
                // The four flags are looked up by name on the layer object's own type; any missing
                // field leaves its flag false.
                object lyr = _fLayer != null ? _fLayer.GetValue(det) : null;
                if (lyr != null)
                {
                    FieldInfo t;
                    t = lyr.GetType().GetField("_allyBody", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (t != null) allyBody = (bool)t.GetValue(lyr);
                    t = lyr.GetType().GetField("_foeBody", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (t != null) foeBody = (bool)t.GetValue(lyr);
                    t = lyr.GetType().GetField("_allyProjectile", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (t != null) allyProj = (bool)t.GetValue(lyr);
                    t = lyr.GetType().GetField("_foeProjectile", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (t != null) foeProj = (bool)t.GetValue(lyr);
                }
                bool self = false;
                // This reflects the value DisableFriendlyHits set when the bomb spawned.
                if (_fSelfTarget != null) self = (bool)_fSelfTarget.GetValue(det);
                string bc = "无";
                try { Collider2D col = _fCollider != null ? _fCollider.GetValue(det) as Collider2D : null; if (col != null) bc = col.name + " " + col.bounds.size.x.ToString("0.0") + "x" + col.bounds.size.y.ToString("0.0"); } catch { }

                // 攻击力组件类型
                string dm = "?";
                try
                {
                    // The field is cached lazily and shared with DoBombAoe.
                    if (_fAttackDamage == null)
                        _fAttackDamage = typeof(SweepAttack).GetField("_attackDamage", BindingFlags.NonPublic | BindingFlags.Instance);
                    object ad = _fAttackDamage != null ? _fAttackDamage.GetValue(sw) : null;
                    if (ad != null)
                    {
                        AttackDamage adr = ad as AttackDamage;
                        if (adr != null)
                            dm = (adr.minAttackDamage + "~" + adr.maxAttackDamage);
                        else
                        {
                            // For damage components that are not AttackDamage, the log shows an
                            // amount property if one exists, and otherwise the type name.
                            PropertyInfo pi = ad.GetType().GetProperty("amount");
                            if (pi != null) dm = "amount≈" + pi.GetValue(ad, null);
                            else dm = ad.GetType().Name;
                        }
                    }
                    else
                        dm = "无（本次伤害不走 IAttackDamage）";
                }
                catch { }

                D.Line("[LPDMG] 判定层" + (ours ? "(本发)" : "(邻近,未改)") + "：owner=" + sn + "(layer " + sl + ") | allyBody=" + allyBody + " foeBody=" + foeBody + " allyProj=" + allyProj + " foeProj=" + foeProj + " self=" + self + " | mask 0x" + maskBefore.ToString("X") + " → 0x" + alsoMask.ToString("X") + "(" + maskBefore + "→" + alsoMask + ") | 攻击力组件=" + dm + " | 自结算=" + (aoeHits < 0 ? "-" : aoeHits + " 次") + " | collider=" + bc);
            }
            catch (Exception ex) { if (_err++ < 3) D.Err("[LP] 判定层诊断异常：" + ex.Message); }
        }

        // 没找到目标时：按全掩码探一把看附近有没有东西
        private static void ProbeNearby(UnityEngine.Vector3 pos, Character owner)
        {
            // Uses an all-bits mask (-1) and the same 6-unit radius as the proximity checks, so it
            // shows what the bomb's own mask left out.
            try
            {
                if (_probe == null) _probe = new List<Character>(32);
                Characters.TargetFinder.FindCharacterInRange(new Vector2(pos.x, pos.y), 6f, (LayerMask)(-1), _probe);
                StringBuilder sb = new StringBuilder();
                int n = 0;
                // Lists at most 6 characters and skips the owner; the count in the log line still
                // includes everything the finder returned.
                for (int i = 0; i < _probe.Count && n < 6; i++)
                {
                    Character c = _probe[i];
                    if (c == null || ReferenceEquals(c, owner)) continue;
                    n++;
                    int l = 0; try { l = c.gameObject.layer; } catch { }
                    double d = 0; try { d = Vector2.Distance(new Vector2(pos.x, pos.y), c.transform.position); } catch { }
                    // 1 << layer shows the layer as a mask bit in the same hex form as the mask
                    // log, so layer 10 prints 0x400.
                    sb.Append(" | ").Append(c.name).Append("(layer ").Append(l).Append(" 0x").Append((1 << l).ToString("X")).Append(", ").Append(c.type).Append(", ").Append(d.ToString("0.0")).Append("格)");
                }
                D.Line("[LPDMG] 6 格内无可打目标 —— 全掩码探到 " + _probe.Count + " 个：" + (n == 0 ? "（空，附近真的没怪）" : sb.ToString()));
            }
            catch { }
        }

        // 炸弹自结算：碰撞盒（找不到目标时退回按体型放大的圆）内的敌人各过一次伤害管线。
        private static int DoBombAoe(SweepAttack sw, object det, Character owner, int mask)
        {
            // Applies the sweep's damage once to each enemy found and returns how many actually
            // lost health.
            int hits = 0;
            double total = 0;
            try
            {
                // An owner is required, since each hit is built from the owner's stats and dealt
                // through owner.Attack.
                if (owner == null) return 0;
                if (_fAttackDamage == null)
                    _fAttackDamage = typeof(SweepAttack).GetField("_attackDamage", BindingFlags.NonPublic | BindingFlags.Instance);
                if (_fHitInfo == null)
                    _fHitInfo = typeof(SweepAttack).GetField("_hitInfo", BindingFlags.NonPublic | BindingFlags.Instance);
                HitInfo hi = null;
                try { hi = _fHitInfo != null ? _fHitInfo.GetValue(sw) as HitInfo : null; } catch { }
                // GetDamage needs the sweep's HitInfo; without it nothing is dealt.
                if (hi == null) { if (_err++ < 3) D.Err("[LP] 拿不到 SweepAttack._hitInfo —— 炸弹结算跳过"); return 0; }
                float single = 0f;
                try
                {
                    // single stays 0 when the damage field is missing or does not implement
                    // IAttackDamage.
                    IAttackDamage ad = _fAttackDamage != null ? _fAttackDamage.GetValue(sw) as IAttackDamage : null;
                    if (ad != null) single = ad.amount;
                }
                catch { }

                // The list is allocated once and reused on every call.
                if (_targets == null) _targets = new List<Character>(32);
                UnityEngine.Vector3 pos = sw.transform.position;
                // Describes the search shape for the log; it is replaced when a collider is used.
                string how = "圆 r=" + (RoundnessRadius * _liveSizeMult).ToString("0.0");
                Collider2D col = _fCollider != null ? _fCollider.GetValue(det) as Collider2D : null;
                if (col != null)
                {
                    // The collider's original enabled state is saved and restored in finally, even
                    // if the finder throws.
                    bool prev = col.enabled;
                    try
                    {
                        // 碰撞体关着时临时打开再找目标
                        if (!prev) col.enabled = true;
                        Characters.TargetFinder.FindCharacterInRange(col, mask, _targets);
                    }
                    finally { if (!prev) col.enabled = false; }
                    how = col.name + " " + col.bounds.size.x.ToString("0.0") + "x" + col.bounds.size.y.ToString("0.0");
                    if (_targets.Count == 0)
                    {
                        // Falls back to the scaled circle when the collider finds nothing; 4
                        // stacks give a size of 1.2 and r = 2.5 × 1.2 = 3.0.
                        Characters.TargetFinder.FindCharacterInRange(new Vector2(pos.x, pos.y), RoundnessRadius * _liveSizeMult, mask, _targets);
                        how += " → 圆 r=" + (RoundnessRadius * _liveSizeMult).ToString("0.0");
                    }
                }
                else
                {
                    // Without a collider, only the scaled circle is searched.
                    Characters.TargetFinder.FindCharacterInRange(new Vector2(pos.x, pos.y), RoundnessRadius * _liveSizeMult, mask, _targets);
                }
                int found = _targets.Count;
                // When nothing is found, the all-layer probe runs, but only with diagnostics on
                // and within the first 5 summaries.
                if (found == 0 && DiagOn && _aoeLog < 5) ProbeNearby(pos, owner);
                int blocked = 0;
                // A fresh set per call, so a character listed more than once takes only one hit in
                // this resolution.
                HashSet<int> seenChars = new HashSet<int>();
                for (int i = 0; i < found; i++)
                {
                    Character c = _targets[i];
                    if (c == null || ReferenceEquals(c, owner)) continue;
                    if (c.type == Character.Type.Player) continue;   // 不炸玩家
                    if (!c.liveAndActive) continue;                  // 尸体/未激活跳过
                    if (!seenChars.Add(c.GetInstanceID())) continue; // 一次判定只吃一段伤害
                    double bh = 0;
                    try { bh = c.health.currentHealth; } catch { }
                    // Damage is computed per target, at that target's position.
                    Damage dd = owner.stat.GetDamage(single, new Vector2(c.transform.position.x, c.transform.position.y), hi);
                    // Exceptions from Attack are swallowed; the outcome is judged only by the
                    // change in health.
                    try { owner.Attack(c, ref dd); } catch { }
                    // 判定看血量下降
                    double ah = bh; try { ah = c.health.currentHealth; } catch { }
                    // A drop must exceed 0.001 to count as a hit. Any target whose health did not
                    // drop, for whatever reason, is counted as blocked.
                    if (ah < bh - 0.001)
                    {
                        hits++;
                        double got = bh - ah;
                        total += got;
                        // These window totals feed the summary printed by FlushLiveDiag.
                        _aoeHits++; _aoeTotal += got;   // 本发汇总
                        if (DiagOn)
                        {
                            // Shares _allLog with OnHealthTakeDamage; hit lines stop once that
                            // counter reaches 24.
                            if (_allLog++ < 24)
                            {
                                double bb = 0; try { bb = dd.@base; } catch { }
                                double mm = 1; try { mm = dd.multiplier * dd.percentMultiplier; } catch { }
                                double mh = 0; try { mh = c.health.maximumHealth; } catch { }
                                D.Line("[LPDMG] 命中 " + c.name + "：白字 " + bb.ToString("0.#") + " × " + mm.ToString("0.##") + " → " + dd.amount.ToString("0.#") + (dd.critical ? "（暴击）" : "") + "，实扣 " + got.ToString("0") + "（剩 " + ah.ToString("0") + " / " + mh.ToString("0") + "）");
                            }
                        }
                    }
                    else blocked++;
                }
                if (DiagOn)
                    if (_aoeLog++ < 5) D.Line("[LPDMG] 自结算：" + how + " 命中 " + found + " 个目标 → 掉血 " + hits + " 个" + (blocked > 0 ? "（" + blocked + " 个没掉血/免疫）" : "") + "，合计 " + total.ToString("0") + " 伤害（单次基数 " + single.ToString("0.#") + "）");
            }
            catch (Exception ex) { if (_err++ < 3) D.Err("[LP] 炸弹结算异常：" + ex.Message); }
            return hits;
        }

        /// <summary>
        /// Checks the transform itself and up to 11 ancestors, 12 in all. A match is the pinned
        /// bomb root or any name containing TheLastPresent.
        /// </summary>
        private static bool IsOurBomb(UnityEngine.Transform t)
        {
            for (int g = 0; t != null && g < 12; g++, t = t.parent)
            {
                if (_liveRoot != null && t == _liveRoot) return true;
                string nm = t.name;
                if (!string.IsNullOrEmpty(nm) && nm.IndexOf("TheLastPresent", StringComparison.Ordinal) >= 0) return true;
            }
            return false;
        }

        // 命中判定的样本窗口关闭时打一次汇总（诊断关闭时只是沉默地清零）
        private static void FlushLiveDiag()
        {
            try
            {
                // No window is open.
                if (_liveUntil <= 0f) return;
                // The window is still running.
                if (Time.time <= _liveUntil) return;
                // Closes the window first, so the summary is printed only once per release.
                _liveUntil = 0f;
                if (DiagOn)
                    if (_aoeHits > 0)
                        D.Line("[LPDMG] 本发汇总：" + _liveStacks + " 层（×" + _liveMult.ToString("0.#") + "）→ 命中 " + _aoeHits + " 个目标，合计 " + _aoeTotal.ToString("0") + " 伤害（自结算，同窗口另有 " + _liveOther + " 次其它玩家伤害）");
                    else D.Line("[LPDMG] 本发汇总：" + _liveStacks + " 层（×" + _liveMult.ToString("0.#") + "）→ 自结算 0 命中（4 秒内别的来源打了 " + _liveOther + " 次）");
                // Counters are reset whether or not diagnostics are on.
                _liveOther = 0; _aoeHits = 0; _aoeTotal = 0;
            }
            catch { }
        }

        // ---- 层数 ---------------------------------------------------------------

        private static void AddStacks(int n, Character owner)
        {
            try
            {
                // Zero or negative amounts leave the count and the loaded flag untouched.
                if (n <= 0) return;
                int before = _stacks;
                // Example: 199 + 1 gives 200, and 200 + 1 stays 200.
                if (_stacks < MaxStacks) _stacks = Math.Min(MaxStacks, _stacks + n);
                // Marks the count as known, so a kill before the save was read stops PollFromSave
                // from overwriting it.
                _loaded = true;
                // Falls back to the current player when the caller has no owner.
                SyncIcon(owner != null ? owner : PlayerOrNull());
                // Logs only when the count crosses into the cap, not on every capped kill.
                if (before < MaxStacks && _stacks >= MaxStacks)
                    D.Line("[LP] 炸弹库存已满 " + MaxStacks + " 层（再击杀不再累加）");
            }
            catch (Exception ex) { if (_err++ < 3) D.Err("[LP] AddStacks 异常：" + ex.Message); }
        }

        // ---- 每帧：装备感知 + 层数恢复 + 图标 + 释放键 -------------------------------

        internal static void FrameUpdate()
        {
            try
            {
                // Runs first so the diagnostic window is closed even on frames without a player.
                FlushLiveDiag();
                Character p = PlayerOrNull();
                if (p != null && Equipped(p))
                {
                    // Printed once per process, the first time the item is seen equipped.
                    if (!_diagBanner)
                    {
                        _diagBanner = true;
                        D.Line("[LP] 测伤害诊断 [LPDMG]：" + (DiagOn ? "开" : "关") + "（cfg [诊断] LastPresentDiag）");
                    }
                    _unequipped = 0f;
                    _armed = true;
                    // Keeps retrying every frame until the save has been read or stacks were set
                    // by play.
                    if (!_loaded) PollFromSave();
                    EnsureAbility(p);
                    SyncIcon(p);
                    // Q is handled only while the item is equipped.
                    CheckRelease(p);
                    return;
                }
                // 卸下后不立刻清零 —— 连续 1 秒没装备才算卸下
                _unequipped += Time.unscaledDeltaTime;
                // Unscaled time keeps the 1-second grace unaffected by time scale. A missing
                // player takes this path too and counts as unequipped.
                if (_unequipped < 1f) return;
                // Only clears when the item was seen equipped since the last reset.
                if (!_armed) return;
                if (_stacks == 0) return;
                if (_stacks > 0) D.Line("[LP] 已丢弃「最后的礼物」→ 炸弹库存清零（原有 " + _stacks + " 层）");
                // Setting _loaded keeps the save from restoring the old count; the 0 reaches the
                // save at the next checkpoint.
                _stacks = 0; _armed = false; _loaded = true;
                // With a null player, the icon is only forgotten, not removed.
                RevokeIcon(p);
            }
            catch (Exception ex) { if (_err++ < 3) D.Err("[LP] FrameUpdate 异常：" + ex.Message); }
        }

        private static void CheckRelease(Character p)
        {
            try
            {
                // GetKeyDown is true only on the frame the key is pressed, so holding Q releases
                // once.
                if (!Input.GetKeyDown(KeyCode.Q)) return;
                // 带着大嘴怪时要按住 Shift 再按 Q
                bool big = EquippedBigEater(p);
                bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                // While an upgrade whose name starts with BigEater is equipped, Q alone does
                // nothing and Shift must be held.
                if (big && !shift) return;
                if (_stacks <= 0)
                {
                    if (_log++ < 4) D.Line("[LP] Q：没有存下的炸弹（击杀敌人存一颗）");
                    return;
                }
                Release(p);
            }
            catch (Exception ex) { if (_err++ < 3) D.Err("[LP] CheckRelease 异常：" + ex.Message); }
        }

        /// <summary>
        /// Spends all stored stacks on a single bomb.
        /// </summary>
        private static void Release(Character p)
        {
            try
            {
                // Recovers the ability if a load or new run cleared it.
                EnsureAbility(p);
                CharacterOperation[] ops = _ability != null ? _ability.operations : null;
                if (ops == null || ops.Length == 0)
                {
                    D.Err("[LP] 还没接管到「最后的礼物」的 operations —— 本局请重进一次关卡");
                    return;
                }
                int held = _stacks;
                // Example: 5 stacks give ×2.0 damage and ×1.25 size.
                float mult = 1f + (float)(DamageBonusPerStack * held);
                float sizeMult = 1f + (float)(SizePerStack * held);   // 层数越多炸弹越大（半径 + 盒子）
                // Set before spawning so DoBombAoe's circle for this bomb uses this release's
                // size.
                _liveSizeMult = sizeMult;
                // 落点：玩家脚边
                UnityEngine.Vector3 at = ReleasePosition(p);
                // Opens the 4-second window that OnSweepRunPost and the diagnostics require, and
                // resets every per-release counter.
                _liveUntil = Time.time + 4f;
                _liveStacks = held;
                _liveMult = mult;
                _liveMin = 0; _liveMax = 0; _liveOther = 0; _aoeHits = 0; _aoeTotal = 0;
                _dmgLog = 0; _allLog = 0; _segLog = 0; _aoeLog = 0;
                _livePos = at;
                // Cleared so that SpawnPostfix can pin this bomb's root.
                _liveRoot = null;
                SummonOperationRunner sro = null;
                // Uses the first summon operation in the list.
                for (int i = 0; i < ops.Length; i++)
                {
                    sro = ops[i] as SummonOperationRunner;
                    if (sro != null) break;
                }
                OperationRunner runner = null;
                if (sro != null && _fRunner != null)
                {
                    try { runner = _fRunner.GetValue(sro) as OperationRunner; } catch { }
                }
                // Fallback path: every operation is run with the player, and the pending
                // multiplier lets SpawnPostfix scale whatever they spawn. The bomb is not moved or
                // resized on this path.
                if (runner == null)
                {
                    // 兜底：拿不到 prefab => 走原版召唤点，别让 Q 变哑巴
                    if (_log++ < 6) D.Line("[LP] 找不到炸弹 prefab → 退回原版召唤点");
                    // The finally resets the multiplier even if Run throws, so later unrelated
                    // spawns are never scaled.
                    _pendingMult = mult; _pendingStacks = held;
                    try { for (int i = 0; i < ops.Length; i++) if (ops[i] != null) ops[i].Run(p); }
                    finally { _pendingMult = 0f; _pendingStacks = 0; }
                }
                else
                {
                    // 手动 Spawn prefab 再挪到玩家脚下，按层数放大体型
                    _pendingMult = mult; _pendingStacks = held;
                    OperationRunner spawnedOp = null;
                    // SpawnPostfix runs inside this call, scaling damage and disabling self hits
                    // before the multiplier is cleared.
                    try { spawnedOp = runner.Spawn(); }
                    finally { _pendingMult = 0f; _pendingStacks = 0; }
                    // Returning here leaves the stacks unspent.
                    if (spawnedOp == null || spawnedOp.operationInfos == null) { D.Err("[LP] 炸弹 Spawn 失败"); return; }
                    OperationInfos so = spawnedOp.operationInfos;
                    Transform op = so.transform;
                    op.SetPositionAndRotation(at, Quaternion.identity);
                    // Scales only x and y; because colliders follow their transform, the hit box
                    // grows with the sprite.
                    op.localScale = new UnityEngine.Vector3(sizeMult, sizeMult, 1f);
                    so.Run(p);
                }
                // Stacks are consumed only after a release that did not return early.
                _stacks = 0; _loaded = true;
                SyncIcon(p);
                // _liveMin and _liveMax were set by SpawnPostfix during this call.
                D.Line("[LPDMG] Q 释放：" + held + " 层 → 伤害 ×" + mult.ToString("0.#") + (_liveMax > 0 ? "，本体 " + _liveMin + "~" + _liveMax : "") + "，炸弹体型 ×" + sizeMult.ToString("0.##") + "，落点 (" + at.x.ToString("0.0") + ", " + at.y.ToString("0.0") + ") 玩家脚边，库存清零");
            }
            catch (Exception ex) { if (_err++ < 3) D.Err("[LP] Release 异常：" + ex.Message); }
        }

        // 炸弹生成位置：玩家所在位置
        private static UnityEngine.Vector3 ReleasePosition(Character p)
        {
            // Falls back to the world origin if the transform cannot be read.
            try { return p.transform.position; } catch { }
            return UnityEngine.Vector3.zero;
        }

        // ---- 图标：层数写进图标角标 ------------------------------------------

        // 库存大于 0 时挂一个假能力把图标和数字一起亮出来；归零时摘掉这个假能力。
        private static void SyncIcon(Character p)
        {
            try
            {
                if (p == null) return;
                // At zero stacks the icon ability is removed instead of being updated.
                if (_stacks <= 0)
                {
                    RevokeIcon(p);
                    return;
                }
                Sprite sp = _icon;
                if (sp == null) sp = FindIcon(p);
                // With no sprite, no icon is shown; the next call tries again.
                if (sp == null) return;
                // Reuses the existing icon when it belongs to the same player and is still
                // attached; after a load the player object differs and a new one is made.
                if (_iconAbility != null && ReferenceEquals(_iconAbility.Owner, p) && _iconAbility.IsAttached)
                {
                    _iconAbility.Set(sp, _stacks);
                    return;
                }
                ModLastPresentIcon ic = new ModLastPresentIcon(p, sp);
                ic.Set(sp, _stacks);
                p.ability.Add(ic);
                // It is cached only once attached, so an icon the game did not attach is rebuilt
                // on the next frame's call.
                if (ic.IsAttached) _iconAbility = ic;
                else if (_log++ < 4) D.Line("[LP] 图标没挂上（玩家当前不 active，下一帧再试）");
            }
            catch (Exception ex) { if (_err++ < 3) D.Err("[LP] SyncIcon 异常：" + ex.Message); }
        }

        private static void RevokeIcon(Character p)
        {
            // The field is cleared before removal, so repeated calls do nothing after the first.
            ModLastPresentIcon ic = _iconAbility;
            _iconAbility = null;
            if (ic == null) return;
            try { if (p != null && p.ability != null) p.ability.Remove(ic); } catch { }
        }

        // 兜底拿图标：按对象名匹配 TheLastPresent。
        private static Sprite FindIcon(Character p)
        {
            try
            {
                // Same upgrade-name scan as Equipped, but it returns the matching upgrade's
                // sprite.
                if (p == null || p.playerComponents == null || p.playerComponents.inventory == null) return null;
                UpgradeInventory ui = p.playerComponents.inventory.upgrade;
                if (ui == null) return null;
                List<UpgradeObject> all = ui.upgrades;
                for (int i = 0; i < all.Count; i++)
                {
                    UpgradeObject u = all[i];
                    if (u == null) continue;
                    string n = u.name;
                    if (n == null) continue;
                    if (n.IndexOf("TheLastPresent", StringComparison.Ordinal) >= 0) return u.icon;
                }
            }
            catch { }
            return null;
        }

        // ---- 装备判定 -----------------------------------------------------------

        private static bool Equipped(Character p)
        {
            // Equipped means any upgrade whose name contains TheLastPresent.
            if (p == null || p.playerComponents == null || p.playerComponents.inventory == null) return false;
            UpgradeInventory ui = p.playerComponents.inventory.upgrade;
            if (ui == null) return false;
            List<UpgradeObject> all = ui.upgrades;
            for (int i = 0; i < all.Count; i++)
            {
                UpgradeObject u = all[i];
                if (u == null) continue;
                string n = u.name;
                if (n != null && n.IndexOf("TheLastPresent", StringComparison.Ordinal) >= 0)
                    return true;
            }
            return false;
        }

        private static bool EquippedBigEater(Character p)
        {
            if (p == null || p.playerComponents == null || p.playerComponents.inventory == null) return false;
            UpgradeInventory ui = p.playerComponents.inventory.upgrade;
            if (ui == null) return false;
            List<UpgradeObject> all = ui.upgrades;
            for (int i = 0; i < all.Count; i++)
            {
                UpgradeObject u = all[i];
                if (u == null) continue;
                string n = u.name;
                // Unlike the other checks, this one is a prefix match on the name.
                if (n != null && n.StartsWith("BigEater", StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null when the service, the level manager or the player is missing, or when any
        /// step throws.
        /// </summary>
        private static Character PlayerOrNull()
        {
            try
            {
                Services.Service svc = Singleton<Services.Service>.Instance;
                Level.LevelManager lm = svc != null ? svc.levelManager : null;
                return lm != null ? lm.player : null;
            }
            catch { return null; }
        }

        // ---- 存档层：检查点落盘、读档读取、新局清空 -------------------------------
        private static int _savedStacks = -1;

        private static Type _pmType = null;
        /// <summary>
        /// Declared as a Unity object, so the null check also treats a destroyed manager as null
        /// and triggers a new search.
        /// </summary>
        private static UnityEngine.Object _pmCache = null;
        private static PropertyInfo _pPlatform, _pData;
        private static MethodInfo _mGetInt, _mSetInt;

        /// <summary>
        /// Searches every loaded assembly for the type by full name. It is cached once found and
        /// searched again on each call until then.
        /// </summary>
        private static void ResolvePlatformType()
        {
            if (_pmType != null) return;
            Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < asms.Length; i++)
            {
                Type t = asms[i].GetType("Platforms.PlatformManager", false);
                if (t != null) { _pmType = t; return; }
            }
        }

        // 取平台的存档容器（反射）
        private static object PlatformData()
        {
            try
            {
                ResolvePlatformType();
                if (_pmType == null) return null;
                if (_pmCache == null)
                {
                    // The platform property is looked up again whenever the manager object has to
                    // be found again.
                    _pmCache = UnityEngine.Object.FindObjectOfType(_pmType);
                    if (_pmCache == null) return null;
                    _pPlatform = _pmType.GetProperty("platform", BindingFlags.Public | BindingFlags.Instance);
                }
                if (_pPlatform == null) return null;
                object plat = _pPlatform.GetValue(_pmCache, null);
                if (plat == null) return null;
                // The data property and the GetInt and SetInt methods are cached from the first
                // objects seen and reused afterwards.
                if (_pData == null) _pData = plat.GetType().GetProperty("data", BindingFlags.Public | BindingFlags.Instance);
                object data = _pData.GetValue(plat, null);
                if (data == null) return null;
                if (_mGetInt == null || _mSetInt == null)
                {
                    Type dt = data.GetType();
                    // Both methods must take a string key and an int.
                    _mGetInt = dt.GetMethod("GetInt", new Type[]{ typeof(string), typeof(int) });
                    _mSetInt = dt.GetMethod("SetInt", new Type[]{ typeof(string), typeof(int) });
                }
                // Returns data only when both methods were found, so callers can invoke _mGetInt
                // and _mSetInt without checking them.
                return (_mGetInt != null && _mSetInt != null) ? data : null;
            }
            catch (Exception ex) { if (_err++ < 3) D.Err("[LP] 取平台存档失败：" + ex.Message); return null; }
        }

        private static void PollFromSave()
        {
            try
            {
                if (_loaded) return;
                // Waits until a player exists, so the read happens inside a run.
                if (PlayerOrNull() == null) return;   // 进局了再读
                object data = PlatformData();
                // If data is not ready, _loaded stays false and FrameUpdate retries on the next
                // frame.
                if (data == null) return;             // 平台尚未准备好 => 别急着判"没存档"
                int s = (int)_mGetInt.Invoke(data, new object[]{ SaveKey, 0 });
                // Clamps the saved value into range, so 250 becomes 200 and -3 becomes 0.
                if (s < 0) s = 0;
                if (s > MaxStacks) s = MaxStacks;
                _stacks = s;
                _loaded = true;
                // Records what the save holds, so OnGameSaved can tell whether the count changed.
                _savedStacks = _stacks;
                D.Line("[LP] 读到存档检查点的炸弹库存 " + _stacks + " 层");
            }
            catch (Exception ex) { if (_err++ < 3) D.Err("[LP] 读存档层数失败：" + ex.Message); }
        }

        /// <summary>
        /// Silently does nothing when platform data is not available.
        /// </summary>
        private static void WriteStacks()
        {
            try
            {
                object data = PlatformData();
                if (data == null) return;
                _mSetInt.Invoke(data, new object[]{ SaveKey, _stacks });
                _savedStacks = _stacks;
            }
            catch (Exception ex) { if (_err++ < 3) D.Err("[LP] 写存档层数失败：" + ex.Message); }
        }

        // 存档点 / 撤离落盘：把当前层数写进存档
        private static void OnGameSaved()
        {
            try
            {
                // Never writes before the count is known, which keeps a save from overwriting
                // stored stacks with 0.
                if (!_loaded) return;                              // 从没读到过有效数据 => 不写
                if (PlayerOrNull() == null) return;                // 只认进局后的那次
                if (PlatformData() == null) return;                // 数据未就绪 => 先不写
                // Computed before the write and used only for the log line; the write happens even
                // when nothing changed.
                bool changed = _stacks != _savedStacks;
                WriteStacks();
                if (changed) D.Line("[LP] 存档检查点 → 炸弹库存 " + _stacks + " 层");
            }
            catch (Exception ex) { if (_err++ < 3) D.Err("[LP] 检查点写层数失败：" + ex.Message); }
        }

        // 读档进游戏（死亡/回标题重进都会走这条路）：把层数退回**存档点落盘**的值
        // —— 读档的语义就是"回到上一个检查点"，死前打的怪打的炸弹不算数
        private static void OnGameLoaded()
        {
            // Only resets state here. The actual reread happens in FrameUpdate through
            // PollFromSave once the item is seen equipped again.
            try
            {
                _loaded = false;     // 让 PollFromSave 重读刚进来的那份存档
                _stacks = 0;
                _savedStacks = -1;
                // Cleared so the unequip reset cannot fire before the item is seen equipped again.
                _armed = false;
                _ability = null;      // TakeOver 会在新挂载里重新接管
                _iconAbility = null;  // 下次 SyncIcon 重挂到新玩家
                D.Line("[LP] 读档重进 → 炸弹库存回退到存档检查点，重新读取");
            }
            catch (Exception ex) { if (_err++ < 3) D.Err("[LP] 读档回退失败：" + ex.Message); }
        }

        // 新的一局：清空库存
        internal static void OnNewRun()
        {
            try
            {
                if (_stacks > 0) D.Line("[LP] 新的一局 → 炸弹库存清零（上局 " + _stacks + " 层）");
                _stacks = 0; _armed = false;
                _iconAbility = null;   // 假能力随玩家已被游戏回收 => 不在这里 Remove
                _ability = null;
                // Marks the count as known so PollFromSave does not read back the previous run's
                // stacks.
                _loaded = true;
                // Writes 0 to the save so a later load starts empty, provided platform data is
                // ready.
                WriteStacks();
            }
            catch (Exception ex) { if (_err++ < 3) D.Err("[LP] OnNewRun 异常：" + ex.Message); }
        }

        // ---- 图标（自写 IAbility 挂到玩家 ⇒ 角标里写层数）----

        private static float _liveMult = 1f;   // 当前命中判定样本的倍率

        /// <summary>
        /// A single object serves as both the ability and its instance, so CreateInstance returns
        /// itself and the game shows its icon with the stack count as its badge.
        /// </summary>
        internal sealed class ModLastPresentIcon : IAbility, IAbilityInstance
        {
            private readonly Character _owner;
            private Sprite _icon;
            private bool _attached;
            private int _stacks;

            internal ModLastPresentIcon(Character owner, Sprite icon) { _owner = owner; _icon = icon; }

            internal bool IsAttached => _attached;
            internal Character Owner => _owner;
            /// <summary>
            /// A null icon keeps the previous sprite, and negative counts are stored as 0.
            /// </summary>
            internal void Set(Sprite icon, int stacks)
            {
                if (icon != null) _icon = icon;
                _stacks = stacks > 0 ? stacks : 0;
            }

            // ---- IAbility ----
            float IAbility.duration => float.PositiveInfinity;
            /// <summary>
            /// Passed to the game as the icon's priority.
            /// </summary>
            int IAbility.iconPriority => 92;
            bool IAbility.removeOnSwapWeapon => false;
            void IAbility.Initialize() { }
            /// <summary>
            /// Returning this ties the instance to the Character given to the constructor rather
            /// than to the owner argument.
            /// </summary>
            IAbilityInstance IAbility.CreateInstance(Character owner) { return this; }

            // ---- IAbilityInstance ----
            Character IAbilityInstance.owner => _owner;
            IAbility IAbilityInstance.ability => this;
            /// <summary>
            /// The game may set this auto-property, but nothing in this class reads it.
            /// </summary>
            float IAbilityInstance.remainTime { get; set; }
            bool IAbilityInstance.attached => _attached;
            float IAbilityInstance.iconFillAmount => 0f;
            bool IAbilityInstance.iconFillInversed => false;
            bool IAbilityInstance.iconFillFlipped => false;
            /// <summary>
            /// The badge number shown on the icon.
            /// </summary>
            int IAbilityInstance.iconStacks => _stacks;
            /// <summary>
            /// Never expires, so the icon stays until RevokeIcon removes it.
            /// </summary>
            bool IAbilityInstance.expired => false;
            void IAbilityInstance.UpdateTime(float deltaTime) { }
            void IAbilityInstance.Refresh() { }
            Sprite IAbilityInstance.icon => _stacks > 0 ? _icon : null;   // 0 层不亮图标
            /// <summary>
            /// Attach and Detach are how IsAttached learns whether the game has accepted the
            /// ability.
            /// </summary>
            void IAbilityInstance.Attach() => _attached = true;
            void IAbilityInstance.Detach() => _attached = false;
        }
    }
}
