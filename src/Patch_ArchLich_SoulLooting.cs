/*
 * Harmony patches that change four pieces of game behaviour, each installed by its own static
 * Install(Harmony) and driven by prefix/postfix pairs that pass state between them. The
 * soul-looting passive gets a new per-stack value and stack cap, and loses exactly one stack per
 * hit instead of what the original removes. Its stack count is saved to PlayerPrefs under the run
 * seed and raised back after reinitialisation or by the externally called Tick. While the player
 * holds an item named like "ApproachingDeath", operations under a "Poisoning" node have their hit
 * radius and spawned effect scale doubled for the length of their Run. Chimera's Fang execution
 * thresholds rise by 5 points per Poisoning inscription, at most 4, for one damage callback.
 */
using Characters;
using Characters.Abilities;
using Characters.Abilities.Customs;
using Characters.Gear.Items;
using Characters.Gear.Synergy.Inscriptions;
using Characters.Gear.Weapons;
using Characters.Operations.Attack;
using Characters.Operations.Fx;
using Characters.Player;
using FX;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ZalmeZo
{
    // ==========================================================
    // 灵魂掠夺 强化
    // 1) 每层 1% 魔法攻击力、上限 50 层（改 _statPerStack / _maxStack）
    // 2) 受伤掉 1 层：OnTookDamage 前记层数，之后若层数掉了就改成原层数 - 1 并调用私有 UpdateStack()
    // 3) 层数按本局 seed 存入 PlayerPrefs，退出重进后补回
    // ==========================================================
    internal static class Patch_ArchLich_SoulLooting
    {
        private const double PerStack = 0.01;   // 每层 +1% 魔法攻击力
        private const int MaxStack = 50;        // 50 层 = 50% 魔法攻击力
        /// <summary>
        /// Holds one "seed;stacks" string, so only the most recent run's count is kept; a new
        /// seed's first Flush overwrites the old record.
        /// </summary>
        private const string PrefKey = "ZalmeZo.SoulLooting.Stack";

        /// <summary>
        /// Reflection handles resolved once in Install; the patches use the three fields without
        /// null checks because Install refuses to patch when any of them is missing, while
        /// _mUpdateStack may stay null.
        /// </summary>
        private static FieldInfo _fStatPerStack;
        private static FieldInfo _fMaxStack;
        private static FieldInfo _fStacks;
        private static MethodInfo _mUpdateStack;
        private static bool _logged;
        /// <summary>
        /// The passive seen by the latest InitPostfix; Tick works only on this instance.
        /// </summary>
        private static ArchlichSoulLootingPassive _cur;
        /// <summary>
        /// Persisted stack count for the seed in _mapSeed; it is reset to 0 whenever EnsureLoaded
        /// switches seed.
        /// </summary>
        private static int _saved;
        /// <summary>
        /// These counters cap each kind of log message at five lines.
        /// </summary>
        private static int _restoreLogs;
        private static int _updateLogs;

        // 受击 Prefix→Postfix：记受击前的层数
        private static ArchlichSoulLootingPassive _beforeAb;
        private static int _stacksBefore;
        private static int _dropLogs;

        /// <summary>
        /// Both patch targets and all three fields must resolve before anything is patched;
        /// UpdateStack is optional and only skipped when absent.
        /// </summary>
        internal static void Install(Harmony h)
        {
            try
            {
                Type cls = typeof(ArchlichSoulLootingPassive);
                MethodInfo mInit = AccessTools.Method(cls, "Initialize");        // 无重载
                MethodInfo mTook = AccessTools.Method(cls, "OnTookDamage");      // 无重载
                if (mInit == null || mTook == null)
                {
                    D.Err("[SOUL] 找不到 Initialize/OnTookDamage —— 灵魂掠夺改造未装（init=" + (mInit != null) + ", took=" + (mTook != null) + "）");
                    return;
                }
                _fStatPerStack = AccessTools.Field(cls, "_statPerStack");
                _fMaxStack = AccessTools.Field(cls, "_maxStack");
                _fStacks = AccessTools.Field(cls, "_stacks");
                _mUpdateStack = AccessTools.Method(cls, "UpdateStack");
                if (_fStatPerStack == null || _fMaxStack == null || _fStacks == null)
                {
                    D.Err("[SOUL] 缺字段 _statPerStack/_maxStack/_stacks —— 未装（" + (_fStatPerStack != null) + "/" + (_fMaxStack != null) + "/" + (_fStacks != null) + "）");
                    return;
                }
                // Initialize gets only a postfix, so the values written there replace whatever the
                // original Initialize assigned.
                h.Patch(mInit, null, new HarmonyMethod(AccessTools.Method(typeof(Patch_ArchLich_SoulLooting), "InitPostfix")));
                h.Patch(mTook, new HarmonyMethod(AccessTools.Method(typeof(Patch_ArchLich_SoulLooting), "TookPrefix")),
                    new HarmonyMethod(AccessTools.Method(typeof(Patch_ArchLich_SoulLooting), "TookPostfix")));
                D.Line("[SOUL][PATCHED] ArchlichSoulLootingPassive::Initialize / OnTookDamage（灵魂掠夺：每层 1%、上限 50 层、受伤掉 1 层、层数跨退出重进保留）");
            }
            catch (Exception ex) { D.Err("[SOUL] Install 异常: " + ex); }
        }

        // ---- 1: 改 _statPerStack 与 _maxStack，并按存档补回层数 ----
        private static void InitPostfix(ArchlichSoulLootingPassive __instance)
        {
            try
            {
                if (__instance == null) { return; }
                // _statPerStack 是 Stat.Values，逐个把 Value.value 设为每层数值
                object oStat = _fStatPerStack.GetValue(__instance);
                Stat.Values sv = oStat as Stat.Values;
                Stat.Value[] arr = sv != null ? sv.values : null;
                if (arr != null)
                {
                    for (int i = 0; i < arr.Length; i++)
                    {
                        // Every non-null entry receives the same per-stack value, whatever stat
                        // kind it targets.
                        if (arr[i] != null) { arr[i].value = PerStack; }
                    }
                }
                // The value is boxed as int, so the field must accept an int.
                _fMaxStack.SetValue(__instance, MaxStack);
                _cur = __instance;
                // 跨退出重进保留层数：按本局 seed 读存档，内存层数低于存档值时补回
                int seed = Dominator.GetRunSeed();
                // Seed 0 and int.MinValue both mean no usable run; int.MinValue is also the
                // unloaded marker for _mapSeed, so it can never match.
                if (seed != 0 && seed != int.MinValue)
                {
                    EnsureLoaded(seed);
                    int stacks = (int)_fStacks.GetValue(__instance);
                    // Only raises the count: memory 3 with saved 12 becomes 12, while memory 20
                    // with saved 12 stays 20 until Tick records it.
                    if (_saved > stacks)
                    {
                        _fStacks.SetValue(__instance, _saved);
                        if (_restoreLogs < 5) { _restoreLogs++; D.Line("[SOUL] 层数恢复 " + stacks + " → " + _saved + "（seed=" + seed + "，退出重进后补回）"); }
                    }
                }
                if (!_logged)
                {
                    _logged = true;
                    // Takes the stat kind and category from the first entry only, for the one-time
                    // log line.
                    string tail = (arr != null && arr.Length > 0) ? ("kind=" + arr[0].kindIndex + " cat=" + arr[0].categoryIndex) : "无 values";
                    // With PerStack 0.01 and MaxStack 50 this logs 1% per stack and 50% at the
                    // cap.
                    D.Line("[SOUL] 灵魂掠夺：每层 " + (PerStack * 100.0).ToString("0.#") + "%，上限 " + MaxStack + " 层（" + (PerStack * MaxStack * 100.0).ToString("0.#") + "%），受伤掉 1 层（" + tail + "）");
                }
            }
            catch (Exception ex) { if (D.Once("soul_init")) { D.Err("[SOUL] InitPostfix 异常: " + ex); } }
        }

        // ---- 2: 受击掉 1 层 ----
        private static void TookPrefix(ArchlichSoulLootingPassive __instance)
        {
            // On failure the instance is cleared, so the matching postfix returns at its first
            // check.
            try { _beforeAb = __instance; _stacksBefore = (__instance != null) ? (int)_fStacks.GetValue(__instance) : 0; }
            catch (Exception ex) { _beforeAb = null; _stacksBefore = 0; if (D.Once("soul_took_pre")) D.Warn("[SOUL] TookPrefix 异常: " + ex.Message); }
        }
        /// <summary>
        /// Acts only when the original lowered the count. Example: 30 before and 0 after gives
        /// target 29, which is written back. With 1 before and 0 after the target equals the
        /// current value, so only the save is updated. Gains are left to Tick.
        /// </summary>
        private static void TookPostfix(ArchlichSoulLootingPassive __instance)
        {
            try
            {
                if (__instance == null || __instance != _beforeAb) { return; } // 不是同一实例
                int after = (int)_fStacks.GetValue(__instance);
                if (after >= _stacksBefore) { return; } // 层数没掉
                int target = Math.Max(0, _stacksBefore - 1);
                if (target != after)
                {
                    _fStacks.SetValue(__instance, target);
                    // Run after writing _stacks so the passive's own update runs on the corrected
                    // count.
                    if (_mUpdateStack != null) { _mUpdateStack.Invoke(__instance, null); }
                }
                // Saving the lower count is required because InitPostfix and Tick only restore
                // upward; without it the next Tick would put the pre-hit count back.
                SyncSaved(target);
                if (_dropLogs < 5) { _dropLogs++; D.Line("[SOUL] 受击掉层 " + _stacksBefore + " → " + target + " 层"); }
            }
            catch (Exception ex) { if (D.Once("soul_took_post")) { D.Err("[SOUL] TookPostfix 异常: " + ex); } }
        }
        // _saved 同步层数时顺手落盘
        private static void SyncSaved(int stacks)
        {
            // Skipped until EnsureLoaded has bound a seed, so a count is never written under the
            // unloaded marker.
            if (_mapSeed == 0 || _mapSeed == int.MinValue) { return; }
            // Avoids a PlayerPrefs write when nothing changed.
            if (_saved == stacks) { return; }
            _saved = stacks;
            Flush();
        }

        // ---- Tick 兜底：持 ArchLich 武器时，层数低于存档值则恢复，高于则记录并落盘 ----
        internal static void Tick()
        {
            try
            {
                // Reads the passive cached by InitPostfix; before any Initialize there is nothing
                // to do.
                ArchlichSoulLootingPassive ab = _cur;
                if (ab == null) { return; }
                Character owner = ab.owner;
                if (owner == null || owner.playerComponents == null) { return; }
                Weapon cw = Dominator.CurrentWeapon(owner);
                // Runs only while the owner's current weapon name starts with "ArchLich" (ordinal,
                // case-sensitive).
                if (cw == null || !cw.name.StartsWith("ArchLich", StringComparison.Ordinal)) { return; }
                int seed = Dominator.GetRunSeed();
                if (seed == 0 || seed == int.MinValue) { return; }
                EnsureLoaded(seed);
                int cur = (int)_fStacks.GetValue(ab);
                // Example with 10 saved: a count of 7 is raised to 10 and refreshed, 12 is saved
                // as the new value and flushed, and 10 does nothing.
                if (cur < _saved)
                {
                    _fStacks.SetValue(ab, _saved);
                    if (_mUpdateStack != null) { _mUpdateStack.Invoke(ab, null); }
                    if (_restoreLogs < 5) { _restoreLogs++; D.Line("[SOUL] 层数被重置 " + cur + " → 恢复 " + _saved + "（seed=" + seed + "）"); }
                }
                else if (cur > _saved)
                {
                    _saved = cur;
                    Flush();
                    if (_updateLogs < 5) { _updateLogs++; D.Line("[SOUL] 层数记录 → " + cur + " 层（+" + (cur * PerStack * 100.0).ToString("0.#") + "% 魔法攻击力，seed=" + seed + "）"); }
                }
            }
            catch (Exception ex) { GearMod.TickError("SoulLooting", ex); }
        }

        // ---- 按局读写 ----
        private static int _mapSeed = int.MinValue;
        private static void EnsureLoaded(int seed)
        {
            // Preferences are read once per seed; later calls reuse _saved.
            if (_mapSeed == seed) { return; }
            // Seed and zero are set before reading, so a missing, malformed or foreign record
            // leaves 0 and is not reread for this seed.
            _mapSeed = seed;
            _saved = 0;
            try
            {
                string s = PlayerPrefs.GetString(PrefKey, string.Empty);
                if (string.IsNullOrEmpty(s)) { return; }
                // Expects "seed;stacks": "1234;17" yields 17 when the run seed is 1234 and 0 for
                // any other seed.
                string[] parts = s.Split(';');
                if (parts.Length < 2) { return; }
                int oldSeed;
                if (!int.TryParse(parts[0], out oldSeed) || oldSeed != seed) { return; }
                int st;
                // Zero, negative or unparsable counts leave _saved at 0.
                if (!int.TryParse(parts[1], out st) || st <= 0) { return; }
                _saved = st;
            }
            catch (Exception ex) { if (D.Once("soul_pref_read")) { D.Warn("[SOUL] 读取层数记录失败: " + ex.Message); } }
        }
        private static void Flush()
        {
            // Overwrites the whole record with the current seed and count; PlayerPrefs.Save writes
            // it out immediately, not only at exit.
            try { PlayerPrefs.SetString(PrefKey, _mapSeed + ";" + _saved); PlayerPrefs.Save(); }
            catch (Exception ex) { if (D.Once("soul_pref_write")) { D.Warn("[SOUL] 写入层数记录失败: " + ex.Message); } }
        }
    }

    // ==========================================================
    // 毒杀挂毒半径 ×2
    // 持有「即将到来的死亡」时，把名字含 "Poisoning" 的节点下 InstantAttack 的圆形判定半径放大，
    // Run 结束后还原。
    // ==========================================================
    internal static class Patch_PoisoningRange
    {
        internal const float Multiplier = 2f;
        private static int _log;

        /// <summary>
        /// Instance IDs already classified as under a "Poisoning" node, so the hierarchy walk runs
        /// once per operation.
        /// </summary>
        private static readonly HashSet<int> _poisonOp = new HashSet<int>();
        /// <summary>
        /// IDs known not to qualify; past 4096 entries new ones are no longer cached and are
        /// rechecked on every Run.
        /// </summary>
        private static readonly HashSet<int> _otherOp = new HashSet<int>();
        /// <summary>
        /// First-seen radius per operation, capped at 2048 entries, so scaling always starts from
        /// the unscaled value.
        /// </summary>
        private static readonly Dictionary<int, float> _origRadius = new Dictionary<int, float>();

        internal static void Install(Harmony h)
        {
            try
            {
                // Only the Run(Character) overload is patched; the prefix's ref float carries
                // Harmony's __state to the postfix.
                MethodInfo run = AccessTools.Method(typeof(InstantAttack), "Run", new Type[] { typeof(Character) });
                MethodInfo pre = AccessTools.Method(typeof(Patch_PoisoningRange), "RunPrefix", new Type[] { typeof(InstantAttack), typeof(float).MakeByRefType() });
                MethodInfo post = AccessTools.Method(typeof(Patch_PoisoningRange), "RunPostfix", new Type[] { typeof(InstantAttack), typeof(float) });
                if (run == null || pre == null || post == null)
                {
                    D.Err("[POISON-RANGE] 缺件 —— 未装（run=" + (run != null) + ", pre=" + (pre != null) + ", post=" + (post != null) + "）");
                    return;
                }
                h.Patch(run, new HarmonyMethod(pre), new HarmonyMethod(post));
                D.Line("[POISON-RANGE][PATCHED] InstantAttack::Run（即将到来的死亡 → 毒杀刻印挂毒半径 ×" + Multiplier + "）");
            }
            catch (Exception ex) { D.Err("[POISON-RANGE] 安装失败: " + ex); }
        }

        // Prefix：放大半径，__state 记原半径（-1 = 未改动）
        private static void RunPrefix(InstantAttack __instance, ref float __state)
        {
            // -1 tells the postfix that nothing was scaled.
            __state = -1f;
            try
            {
                if (__instance == null) { return; }
                int id = __instance.GetInstanceID();
                if (!_poisonOp.Contains(id))
                {
                    if (_otherOp.Contains(id)) { return; }
                    if (!IsPoisoningOp(__instance))
                    {
                        if (_otherOp.Count < 4096) { _otherOp.Add(id); }
                        return;
                    }
                    _poisonOp.Add(id);
                }
                // Classification is cached even while the mod is disabled, and the toggle is
                // checked on every call.
                if (GearMod.Enabled == null || !GearMod.Enabled.Value) { return; }
                if (!PlayerHoldsApproachingDeath(__instance)) { return; }
                Collider2D range = __instance.range;
                if (range == null) { return; }
                // Only circular hit areas are scaled; other collider shapes pass unchanged.
                CircleCollider2D circle = range as CircleCollider2D;
                if (circle == null) { return; }
                float orig;
                // When the cache is full the current radius is read instead, which is the unscaled
                // value because the postfix restored it.
                if (!_origRadius.TryGetValue(id, out orig))
                {
                    orig = circle.radius;
                    if (_origRadius.Count < 2048) { _origRadius[id] = orig; }
                }
                // Example: a radius of 1.5 becomes 3.0 during this Run and returns to 1.5 in the
                // postfix.
                circle.radius = orig * Multiplier;
                __state = orig;
                if (_log < 3)
                {
                    _log++;
                    D.Line("[POISON-RANGE] 毒杀挂毒半径 " + orig.ToString("0.00") + " → " + (orig * Multiplier).ToString("0.00") + "（持有「即将到来的死亡」）");
                }
            }
            catch (Exception ex) { if (D.Once("poison_range_pre")) { D.Err("[POISON-RANGE] Prefix 异常: " + ex); } }
        }

        // Postfix：还原半径
        private static void RunPostfix(InstantAttack __instance, float __state)
        {
            try
            {
                // A zero radius also lands here, which is harmless since doubling zero changed
                // nothing.
                if (__state <= 0f || __instance == null) { return; }
                CircleCollider2D circle = __instance.range as CircleCollider2D;
                if (circle != null) { circle.radius = __state; }
            }
            catch (Exception ex) { if (D.Once("poison_range_post")) { D.Err("[POISON-RANGE] Postfix 异常: " + ex); } }
        }

        private static bool IsPoisoningOp(InstantAttack op)
        {
            return IsUnderPoisoning(op.transform);
        }

        // 向上最多 12 层找名字含 "Poisoning" 的节点
        internal static bool IsUnderPoisoning(Transform t)
        {
            // Checks the transform itself and up to 11 ancestors, 12 in total; the match is
            // case-sensitive.
            for (int depth = 0; depth < 12 && t != null; t = t.parent, depth++)
            {
                string name = t.name;
                if (!string.IsNullOrEmpty(name) && name.IndexOf("Poisoning", StringComparison.Ordinal) >= 0) { return true; }
            }
            return false;
        }

        // 玩家道具栏里有没有「即将到来的死亡」
        internal static bool PlayerHoldsApproachingDeath(Component src)
        {
            Character player = null;
            // Any exception from the lookup is swallowed and treated as no owner found.
            try { player = src.GetComponentInParent<Character>(); }
            catch { }
            // Falls back to the last recorded player when the source has no owning character or
            // that character has no player components.
            if (player == null || player.playerComponents == null) { player = Dominator.LastPlayer; }
            if (player == null || player.playerComponents == null) { return false; }
            Inventory inv = player.playerComponents.inventory;
            if (inv == null || inv.item == null || inv.item.items == null) { return false; }
            List<Item> items = inv.item.items;
            for (int i = 0; i < items.Count; i++)
            {
                Item it = items[i];
                if (it == null) { continue; }
                string name = it.name;
                // Case-insensitive substring match on item names, unlike the case-sensitive
                // "Poisoning" node check.
                if (name != null && name.IndexOf("ApproachingDeath", StringComparison.OrdinalIgnoreCase) >= 0) { return true; }
            }
            return false;
        }
    }

    // ==========================================================
    // 毒雾特效 ×2
    // 持有「即将到来的死亡」时，"Poisoning" 节点下的 SpawnEffect 运行期间，
    // 把 EffectInfo.Spawn 的第 4 个参数（缩放）放大。
    // ==========================================================
    internal static class Patch_PoisoningEffectScale
    {
        internal const float Multiplier = 2f;
        /// <summary>
        /// Set by RunPrefix and cleared by RunPostfix; any four-argument EffectInfo.Spawn called in
        /// between is scaled, so this depends on Spawn being called synchronously inside
        /// SpawnEffect.Run.
        /// </summary>
        private static bool _armed;
        private static int _log;

        /// <summary>
        /// Same caching scheme as Patch_PoisoningRange, kept separate because these IDs belong to
        /// SpawnEffect objects.
        /// </summary>
        private static readonly HashSet<int> _poison = new HashSet<int>();
        private static readonly HashSet<int> _other = new HashSet<int>();

        internal static void Install(Harmony h)
        {
            try
            {
                MethodInfo run = AccessTools.Method(typeof(SpawnEffect), "Run", new Type[] { typeof(Character) });
                MethodInfo runPre = AccessTools.Method(typeof(Patch_PoisoningEffectScale), "RunPrefix", new Type[] { typeof(SpawnEffect) });
                MethodInfo runPost = AccessTools.Method(typeof(Patch_PoisoningEffectScale), "RunPostfix", new Type[] { typeof(SpawnEffect) });
                // Only the (Vector3, Character, float, float) overload is patched.
                MethodInfo spawn = AccessTools.Method(typeof(EffectInfo), "Spawn", new Type[] { typeof(Vector3), typeof(Character), typeof(float), typeof(float) });
                // Harmony binds __3 to the argument at zero-based index 3, the fourth parameter.
                MethodInfo spawnPre = AccessTools.Method(typeof(Patch_PoisoningEffectScale), "EffectSpawnPrefix", new Type[] { typeof(float).MakeByRefType() });
                if (run == null || runPre == null || runPost == null || spawn == null || spawnPre == null)
                {
                    D.Err("[POISON-FX] 缺件 —— 未装（run=" + (run != null) + ", runPre=" + (runPre != null) + ", runPost=" + (runPost != null)
                        + ", spawn=" + (spawn != null) + ", spawnPre=" + (spawnPre != null) + "）");
                    return;
                }
                h.Patch(run, new HarmonyMethod(runPre), new HarmonyMethod(runPost));
                h.Patch(spawn, new HarmonyMethod(spawnPre));
                D.Line("[POISON-FX][PATCHED] SpawnEffect::Run + EffectInfo::Spawn（毒雾特效 ×" + Multiplier + "）");
            }
            catch (Exception ex) { D.Err("[POISON-FX] 安装失败: " + ex); }
        }

        private static void RunPrefix(SpawnEffect __instance)
        {
            // Cleared first, so every early return leaves scaling off.
            _armed = false;
            try
            {
                if (__instance == null) { return; }
                int id = __instance.GetInstanceID();
                if (!_poison.Contains(id))
                {
                    if (_other.Contains(id)) { return; }
                    if (!Patch_PoisoningRange.IsUnderPoisoning(__instance.transform))
                    {
                        if (_other.Count < 4096) { _other.Add(id); }
                        return;
                    }
                    _poison.Add(id);
                }
                if (GearMod.Enabled == null || !GearMod.Enabled.Value) { return; }
                if (!Patch_PoisoningRange.PlayerHoldsApproachingDeath(__instance)) { return; }
                _armed = true;
                if (_log < 3)
                {
                    _log++;
                    D.Line("[POISON-FX] 毒雾特效缩放 ×" + Multiplier + "（持「即将到来的死亡」）");
                }
            }
            catch (Exception ex) { if (D.Once("poison_fx_pre")) { D.Err("[POISON-FX] RunPrefix 异常: " + ex); } }
        }

        private static void RunPostfix(SpawnEffect __instance)
        {
            // Cleared whether or not the prefix armed it.
            _armed = false;
        }

        // __3 = EffectInfo.Spawn 的第 4 个参数
        private static void EffectSpawnPrefix(ref float __3)
        {
            if (!_armed) { return; }
            // Example: a scale of 1.0 becomes 2.0.
            __3 = __3 * Multiplier;
        }
    }

    // ==========================================================
    // 处决线 +5%（每枚毒杀刻印叠，上限 +20%）
    // ==========================================================
    internal static class Patch_ChimerasFang_ExecutionLine
    {
        /// <summary>
        /// Added directly to the integer threshold fields as percentage points.
        /// </summary>
        private const int PerInscription = 5;   // 处决线增量（百分点）
        private const int MaxInscriptions = 4;  // 最多算 4 枚（+20%）
        /// <summary>
        /// Fields of the ChimerasFang ability itself, reached through Instance.ability.
        /// </summary>
        private static FieldInfo _fNormal;
        private static FieldInfo _fBoss;
        private static int _log;

        internal static void Install(Harmony h)
        {
            try
            {
                Type cls = typeof(ChimerasFang.Instance);
                MethodInfo target = AccessTools.Method(cls, "OnOwnerGaveDamage"); // 无重载
                MethodInfo pre = AccessTools.Method(typeof(Patch_ChimerasFang_ExecutionLine), "Prefix");
                MethodInfo post = AccessTools.Method(typeof(Patch_ChimerasFang_ExecutionLine), "Postfix");
                _fNormal = AccessTools.Field(typeof(ChimerasFang), "_healthPercent");
                _fBoss = AccessTools.Field(typeof(ChimerasFang), "_healthPercentForBoss");
                if (target == null || pre == null || post == null || _fNormal == null || _fBoss == null)
                {
                    D.Err("[FANG] 缺件 —— 未装（target=" + (target != null) + ", pre=" + (pre != null) + ", post=" + (post != null)
                        + ", fNormal=" + (_fNormal != null) + ", fBoss=" + (_fBoss != null) + "）");
                    return;
                }
                h.Patch(target, new HarmonyMethod(pre), new HarmonyMethod(post));
                D.Line("[FANG][PATCHED] ChimerasFang.Instance::OnOwnerGaveDamage（毒杀刻印 ×1 → 处决线 +"
                    + PerInscription + "%，上限 +" + (PerInscription * MaxInscriptions) + "%）");
            }
            catch (Exception ex) { D.Err("[FANG] 安装失败: " + ex); }
        }

        // Prefix：按毒杀刻印枚数临时抬高处决线，__state 记当前值
        private static void Prefix(ChimerasFang.Instance __instance, out Vector2 __state)
        {
            // Vector2.zero tells the postfix that nothing was changed.
            __state = Vector2.zero;
            try
            {
                if (__instance == null) { return; }
                if (GearMod.Enabled == null || !GearMod.Enabled.Value) { return; }
                ChimerasFang ability = __instance.ability;
                if (ability == null) { return; }
                int bonus = Bonus(__instance.owner);
                if (bonus <= 0) { return; }
                // Current values are stored in __state for the postfix to write back.
                int cn = (int)_fNormal.GetValue(ability);
                int cb = (int)_fBoss.GetValue(ability);
                // 基线存在 ConditionalWeakTable 里（跟随 ability 生命周期）
                int[] bases = _base.GetValue(ability, k => new[] { (int)_fNormal.GetValue(k), (int)_fBoss.GetValue(k) });
                __state = new Vector2(cn, cb);
                _fNormal.SetValue(ability, bases[0] + bonus);
                _fBoss.SetValue(ability, bases[1] + bonus);
                if (_log < 3)
                {
                    _log++;
                    // bonus / PerInscription recovers the inscription count, e.g. 15 / 5 = 3.
                    D.Line("[FANG] 毒杀刻印 " + (bonus / PerInscription) + " 个 → 处决线 普通怪 " + bases[0] + "% → " + (bases[0] + bonus)
                        + "%、Boss " + bases[1] + "% → " + (bases[1] + bonus) + "%");
                }
            }
            catch (Exception ex) { if (D.Once("fang_pre")) { D.Err("[FANG] Prefix 异常: " + ex); } }
        }

        // Postfix：还原
        private static void Postfix(ChimerasFang.Instance __instance, Vector2 __state)
        {
            try
            {
                if (__instance == null || __state == Vector2.zero) { return; }
                ChimerasFang ability = __instance.ability;
                if (ability == null) { return; }
                // The values were stored as float in the Vector2 and are cast back to int; small
                // integers round-trip exactly.
                _fNormal.SetValue(ability, (int)__state.x);
                _fBoss.SetValue(ability, (int)__state.y);
            }
            catch (Exception ex) { if (D.Once("fang_post")) { D.Err("[FANG] Postfix 异常: " + ex); } }
        }

        // 主人持有的毒杀刻印枚数（≤MaxInscriptions）×5%
        private static int Bonus(Character owner)
        {
            if (owner == null || owner.playerComponents == null) { return 0; }
            Inventory inv = owner.playerComponents.inventory;
            if (inv == null || inv.synergy == null) { return 0; }
            // Reads the Poisoning inscription entry from the owner's synergy set.
            Inscription insc = inv.synergy.inscriptions[Inscription.Key.Poisoning]; // 毒杀刻印
            if (insc == null) { return 0; }
            int count = insc.count;
            // Example: 6 inscriptions count as 4, giving 20; 2 give 10; 0 gives 0.
            if (count > MaxInscriptions) { count = MaxInscriptions; }
            if (count <= 0) { return 0; }
            return count * PerInscription;
        }
        /// <summary>
        /// Weak keys let an entry disappear with its ability instead of keeping it alive.
        /// </summary>
        private static readonly ConditionalWeakTable<ChimerasFang, int[]> _base = new ConditionalWeakTable<ChimerasFang, int[]>();
    }
}
