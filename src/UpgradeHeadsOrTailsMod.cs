/*
 * Turns one card upgrade, found by its object name, into a map-clear coin flip. A Harmony prefix
 * on UpgradeObject.Attach empties the upgrade's stat values before they apply. FrameUpdate polls
 * each frame: when a map's wave container enters and then leaves the Remain state, and the living
 * player holds the upgrade, a seeded coin decides. Heads loads and places a boss chest near an
 * exit; tails removes 10% of maximum health. A second prefix takes over that chest's InteractWith
 * and drops an item, a weapon and a quintessence. Taking one of them hides the other two, with
 * static flags keeping coroutines and reward groups from overlapping.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Characters;
using Characters.Abilities;
using Characters.Gear;
using Characters.Gear.Items;
using Characters.Gear.Upgrades;
using Characters.Player;
using Data;
using GameResources;
using HarmonyLib;
using Level;
using Services;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Singletons;

#nullable enable
namespace ZalmeZo
{
    /// <summary>
    /// All state is static and lasts for the whole session. Install is meant to run once with the
    /// plugin's Harmony instance, and FrameUpdate once per frame from the host plugin, since
    /// nothing here polls on its own.
    /// </summary>
    internal static class UpgradeHeadsOrTailsMod
    {
        // 反面惩罚：扣最大生命的 10%（按上限 maximumHealth 算，不是当前血量）。
        internal const double HealthPenaltyRatio = 0.1;

        // ===== 协程的可重入开关 =====
        private static bool _dropping;   // 三选一掉落协程在跑（抽取期间也置位）
        private static bool _spawning;   // 大宝箱出生协程在跑（防叠加开两箱）

        // ===== RNG 固定种子 =====
        // 由存档种子 + 当前章节/关卡/路径导出；只影响本功能自己的随机抉择（硬币 / 三选一），不碰全局 RNG。
        private const int CoinSalt = 1455239873;   // 硬币 盐
        /// <summary>
        /// The two salts enter FixedSeed separately, so on the same stage the coin flip and the
        /// reward draw start from different seeds and one result does not fix the other.
        /// </summary>
        private const int RewardSalt = -1311792581;   // 三选一 盐

        // ===== 开箱反射缓存 =====
        private static System.Reflection.FieldInfo? _fChestDropPoint;
        /// <summary>
        /// Filled lazily on the first chest opening in ChestInteractPrefix and reused afterwards.
        /// </summary>
        private static System.Reflection.FieldInfo? _fInteractSound;

        /// <summary>
        /// Lets Prefix report its clearing result only on its first matching call.
        /// </summary>
        private static bool _logged;
        /// <summary>
        /// Shared by Prefix and FrameUpdate: it counts every exception, but only the first three
        /// across both methods are logged.
        /// </summary>
        private static int _err;

        /// <summary>
        /// The Attach patch is required: if either method is not found, this returns before trying
        /// the chest patch. The chest patch is optional; without it the chest keeps its normal
        /// InteractWith. Exceptions are logged and never rethrown to the caller.
        /// </summary>
        internal static void Install(Harmony h)
        {
            try
            {
                // Matched by exact signature Attach(Character). The prefix is found by its method
                // name string, so renaming Prefix silently breaks this lookup.
                MethodInfo? attach = AccessTools.Method(typeof(UpgradeObject), "Attach", new Type[] { typeof(Character) });
                MethodInfo? pre = typeof(UpgradeHeadsOrTailsMod).GetMethod("Prefix", BindingFlags.NonPublic | BindingFlags.Static);
                if (attach == null || pre == null)
                {
                    D.Err("[HOT] 缺件 —— 正面还是反面改造未安装（m=" + (attach != null) + ", pre=" + (pre != null) + "）");
                    return;
                }
                // Prefix returns void, so the original Attach still runs afterwards, but it sees
                // the emptied stat values.
                h.Patch(attach, prefix: new HarmonyMethod(pre));
                D.Line("[PATCHED] UpgradeObject::Attach —— 正面还是反面：取消原效果（改为清理地图掷硬币）");
                // 掷币由 FrameUpdate 轮询，这里只挂自建大宝箱的开箱（BossChest.InteractWith 前置）。
                MethodInfo? chestInteract = AccessTools.Method(typeof(BossChest), "InteractWith", new Type[] { typeof(Character) });
                // Unlike Prefix, this one returns bool, so returning false from it skips the
                // original method.
                MethodInfo? chestPre = typeof(UpgradeHeadsOrTailsMod).GetMethod("ChestInteractPrefix", BindingFlags.NonPublic | BindingFlags.Static);
                if (chestInteract != null && chestPre != null)
                {
                    h.Patch(chestInteract, prefix: new HarmonyMethod(chestPre));
                    D.Line("[PATCHED] BossChest::InteractWith —— 正面还是反面：自建大宝箱开箱（掉 1 件随机装备）");
                }
                else
                {
                    D.Err("[HOT] 缺件 —— BossChest::InteractWith 未挂上（chest=" + (chestInteract != null) + ", pre=" + (chestPre != null) + "）→ 大宝箱会走原版三件掉落");
                }
            }
            catch (Exception ex)
            {
                D.Err("[HOT] 安装失败：" + ex);
            }
        }

        // === 取消原卡片 upgrade 的效果：清空能力上的 Stat.Values ===
        private static void Prefix(UpgradeObject __instance)
        {
            try
            {
                // Ordinal substring match, so an instantiated name such as one with a "(Clone)"
                // suffix still matches. Every other upgrade passes through untouched.
                if (__instance == null) return;
                string n = __instance.name;
                if (string.IsNullOrEmpty(n) || n.IndexOf("HeadsOrTails", StringComparison.Ordinal) < 0) return;
                int cleared = 0;
                // 每个名叫 _stat/_statValues 且类型是 Stat.Values 的字段都清空。
                foreach (AbilityComponent comp in __instance.GetComponentsInChildren<AbilityComponent>(true))
                {
                    if (comp == null) continue;
                    IAbility? ab = comp.ability;
                    if (ab == null) continue;
                    // GetFields with these flags also returns inherited public and protected
                    // fields, but not private fields declared on base classes, so only those
                    // visible on the ability's runtime type are checked.
                    foreach (FieldInfo f in ab.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        if (f.FieldType != typeof(Stat.Values)) continue;
                        if (f.Name != "_stat" && f.Name != "_statValues") continue;
                        // Swaps in a new empty Values instead of editing the old one. Because this
                        // runs before Attach, the ability is attached with zero stat entries and
                        // adds no bonus.
                        f.SetValue(ab, new Stat.Values(new Stat.Value[0]));
                        cleared++;
                    }
                }
                // Only the first matching call reports, so later attaches neither log success nor
                // warn when nothing was cleared.
                if (!_logged)
                {
                    _logged = true;
                    if (cleared > 0) D.Line("[HOT] 正面还是反面已改造：清空 " + cleared + " 个 Stat.Values（原「暴击率锁 50% / 暴伤 -40%」作废）→ 改为清理地图掷硬币");
                    else D.Err("[HOT] 没找到 Stat.Values 字段 —— 原效果可能没被清掉");
                }
            }
            catch (Exception e)
            {
                if (_err++ < 3) D.Err("[HOT] Prefix 异常：" + e.Message);
            }
        }

        // ===== 「清理地图」检测 =====
        // 波次容器进入过 Remain、之后离开 Remain → 判定清图，每张地图只结算一次。
        // MapId 用来识别换了地图（换了就重新布防）。
        private static int _mapId = int.MinValue;
        /// <summary>
        /// Set on every frame the container is in Remain. A clear counts only after it has been
        /// seen, so a map that never enters Remain never rolls.
        /// </summary>
        private static bool _sawRemain;
        /// <summary>
        /// Latch that holds for the rest of the map, cleared only by a new map instance or by no
        /// map at all.
        /// </summary>
        private static bool _settled;

        // ===== 会话内正面/反面次数 =====
        private static int _win;   // 正面
        private static int _lose;  // 反面

        /// <summary>
        /// Reward-group polling runs first and does not depend on the map checks. Trace: frames in
        /// Remain set _sawRemain; the first later frame in any other state sets _settled and rolls
        /// once. Every later frame on that map returns at the _settled check.
        /// </summary>
        internal static void FrameUpdate()
        {
            try
            {
                CheckRewardGroup();
                Map? m = Map.Instance;
                if (m == null)
                {
                    // With no map loaded everything resets, so the next map starts clean even if
                    // it reuses an instance ID.
                    _mapId = int.MinValue;
                    _sawRemain = false;
                    _settled = false;
                    return;
                }
                // A different Map object instance ID means a new map, which resets both latches.
                int id = m.GetInstanceID();
                if (id != _mapId)
                {
                    _mapId = id;
                    _sawRemain = false;
                    _settled = false;
                }
                EnemyWaveContainer wc = m.waveContainer;
                if (wc == null) return;
                if (wc.state == EnemyWaveContainer.State.Remain) { _sawRemain = true; return; }
                if (!_sawRemain || _settled) return;    // 没到过 Remain / 已经结算过
                // Latched before the player checks. If the player is missing, dead or lacks the
                // upgrade at that moment, this map's roll is lost rather than retried.
                _settled = true;    // 每张地图只判一次
                Character p = PlayerOrNull();
                if (p == null || p.health == null || p.health.dead) return;
                if (!Equipped(p)) return;
                Roll(p);
            }
            catch (Exception e) { if (_err++ < 3) D.Err("[HOT] FrameUpdate 异常：" + e.Message); }
        }

        // 玩家实例（兜底：没拿到就跳过本次结算，不硬猜）
        private static Character? PlayerOrNull()
        {
            try
            {
                // Each link is null-checked, and any exception also yields null, which makes
                // FrameUpdate skip the roll.
                Service? s = Singleton<Service>.Instance;
                LevelManager? l = s != null ? s.levelManager : null;
                return l != null ? l.player : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Walks player → components → inventory → upgrade list and returns false at the first
        /// missing link. It uses a StartsWith prefix test, which is stricter than the substring
        /// test in Prefix.
        /// </summary>
        private static bool Equipped(Character p)
        {
            if (p == null)
                return false;
            PlayerComponents? pc = p.playerComponents;
            if (pc == null)
                return false;
            Inventory? inv = pc.inventory;
            if (inv == null)
                return false;
            UpgradeInventory? u = inv.upgrade;
            if (u == null)
                return false;
            List<UpgradeObject> ups = u.upgrades;
            for (int i = 0; i < ups.Count; i++)
            {
                UpgradeObject x = ups[i];
                if (x == null)
                    continue;
                // 只看名字前缀
                if (x.name != null && x.name.StartsWith("HeadsOrTails", StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        // 结算时算「正面=大宝箱 / 反面=扣 10% 最大生命」
        private static void Roll(Character p)
        {
            // 固定种子 NextDouble()：同一存档 + 同一关/层/路径会抽到同一个值。出错时保持 0.5（判反面），不崩。
            double d = 0.5; int seed = CoinSalt;
            // Same save seed and same chapter, stage and path give the same double, so replaying a
            // map repeats the outcome. Example: d = 0.3 gives heads; d = 0.5 or more gives tails,
            // as does the 0.5 default on failure.
            try { seed = FixedSeed(CoinSalt); d = new System.Random(seed).NextDouble(); }
            catch (Exception e) { D.Err("[HOT] 硬币固定种子失败（退回默认 50%）：" + e.Message); }
            if (d < 0.5)
            {
                // The heads count rises before SpawnRewardChest, so it is counted even when the
                // spawn is dropped because a previous spawn or drop is still running.
                _win++;
                SpawnRewardChest(p);
                D.Line("[HOT] 清理地图 → 正面：生成大宝箱（开箱装备/头骨/精华各 1 件，三选一）；种子 " + seed + "；累计 正面 " + _win + " / 反面 " + _lose);
                return;
            }
            // 反面：扣最大生命的 10%
            _lose++;
            // Based on maximum, not current, health. Example: maximumHealth 120 gives loss 12
            // whether current health is 120 or 8, so TakeHealth can kill. FrameUpdate already
            // checked that health is not null.
            double loss = p.health!.maximumHealth * HealthPenaltyRatio;
            double before = p.health.currentHealth;
            p.health.TakeHealth(loss);
            D.Line("[HOT] 清理地图 → 反面：生命 -" + loss.ToString("F1") + "（最大生命 10%）：" + before.ToString("F1") + " → " + p.health.currentHealth.ToString("F1") + "，dead=" + p.health.dead + "；种子 " + seed + "；累计 正面 " + _win + " / 反面 " + _lose);
        }

        // 固定种子：由「存档随机种子 + 本章/本关/本路径 + 盐」导出；取不到就只用盐。
        private static int FixedSeed(int salt)
        {
            try
            {
                Chapter? ch = Singleton<Service>.Instance.levelManager.currentChapter;
                // Example: randomSeed 1000, chapter type value 2, stageIndex 3, pathIndex 1 gives
                // 1000 + salt + 512 + 48 + 1. Any null link throws, and the catch returns the bare
                // salt.
                return GameData.Save.instance.randomSeed + salt + ((int)ch.type) * 256 + ch.stageIndex * 16 + ch.currentStage.pathIndex;
            }
            catch { return salt; }
        }

        /// <summary>
        /// Creates a fresh generator on each call, so each call with the same salt on the same
        /// stage restarts the same sequence.
        /// </summary>
        private static System.Random FixedRnd(int salt) { return new System.Random(FixedSeed(salt)); }

        // ===== 自建「大宝箱」=====
        // 用 Addressables 加载原版的 Level.BossChest prefab；
        // 打开后「装备 / 头骨 / 精华」各摆出 1 件（三选一，详见 OnRewardPicked）。
        private static string ChestAddress()
        {
            // 各章节各有独立 prefab
            string suf = "Ch1";
            try
            {
                // Normal and Rush variants of a chapter share one prefab. Any other type, or an
                // exception, keeps "Ch1".
                switch (Singleton<Service>.Instance.levelManager.currentChapter.type)
                {
                    case Chapter.Type.RuinsShield: case Chapter.Type.RushShieldPlus: suf = "Ch2"; break;
                    case Chapter.Type.SacredRuins: case Chapter.Type.RushSacredRuinsPlus: suf = "Ch3"; break;
                    case Chapter.Type.UnreachableRuins: case Chapter.Type.RushUnreachableRuinsPlus: suf = "Ch4"; break;
                }
            }
            catch { }
            // Example: SacredRuins gives "Assets/Level/Ch3_Chest.prefab".
            return "Assets/Level/" + suf + "_Chest.prefab";
        }
        // 大宝箱落点：最近那扇门的玩家这侧（离门 2.6 / 1.6 格，向下射线找地面）；找不到 → 退回玩家脚下
        private static Vector3 FindChestSpot(Character? p, out string how)
        {
            // With no player, the fallback position is the origin, and it is returned at once.
            Vector3 pp = p != null ? p.transform.position : Vector3.zero;
            how = "玩家脚下";
            if (p == null) return pp;
            try
            {
                Map? map = Map.Instance;
                Gate? g = NearestGate(map, pp);
                if (g != null && g.transform != null)
                {
                    Vector3 gp = g.transform.position;
                    // Example: player x = 10, gate x = 14 gives side = -1, so x = 11.4 is tried
                    // first and then 12.4. A player level with the gate counts as the right side.
                    float side = pp.x >= gp.x ? 1f : -1f;   // 把箱子落在门「玩家这侧」
                    float[] offs = new float[] { 2.6f, 1.6f };
                    for (int k = 0; k < offs.Length; k++)
                    {
                        float x = gp.x + side * offs[k];
                        // Casts 10 units down from 1.5 above the gate's height on the ground mask.
                        // The chest takes the hit's y and keeps the player's z.
                        RaycastHit2D hit = Physics2D.Raycast(new Vector2(x, gp.y + 1.5f), Vector2.down, 10f, Layers.groundMask);
                        if (hit.collider != null)
                        {
                            how = "关卡出口附近（门内侧 " + offs[k].ToString("F1") + " 格）";
                            return new Vector3(x, hit.point.y, pp.z);
                        }
                    }
                }
            }
            catch (Exception e) { D.Err("[HOT] 出口落箱失败（退回脚下）：" + e.Message); }
            // Reached when no gate is found or neither offset hits ground.
            return pp;
        }
        // 离玩家最近的那扇门（Map 的 _gate1 / _gate2）；拿不到两扇 → 退到另一扇 / null
        private static Gate? NearestGate(Map? map, Vector3 playerPos)
        {
            if (map == null) return null;
            try
            {
                // Private fields are read by reflection on every call; they are not cached like
                // the chest fields.
                FieldInfo? f1 = typeof(Map).GetField("_gate1", BindingFlags.Instance | BindingFlags.NonPublic);
                FieldInfo? f2 = typeof(Map).GetField("_gate2", BindingFlags.Instance | BindingFlags.NonPublic);
                Gate? g1 = f1 != null ? f1.GetValue(map) as Gate : null;
                Gate? g2 = f2 != null ? f2.GetValue(map) as Gate : null;
                // Inactive gates are ignored, so a hidden exit never attracts the chest.
                if (g1 != null && !g1.gameObject.activeSelf) g1 = null;
                if (g2 != null && !g2.gameObject.activeSelf) g2 = null;
                if (g1 == null) return g2;
                if (g2 == null) return g1;
                // Only horizontal distance counts. On a tie the first gate wins.
                float d1 = Mathf.Abs(g1.transform.position.x - playerPos.x);
                float d2 = Mathf.Abs(g2.transform.position.x - playerPos.x);
                return d1 <= d2 ? g1 : g2;
            }
            catch { return null; }
        }

        // 启动大宝箱出生协程
        private static void SpawnRewardChest(Character p)
        {
            // A heads result that lands while a spawn or reward drop is running produces nothing,
            // with nothing queued for later.
            if (_spawning || _dropping)
            {
                // 还在跑上一个出生 / 掉落协程 —— 丢弃这次。
                return;
            }
            if (p == null)
            {
                return;
            }
            // 挂 Plugin.Instance（常驻 MonoBehaviour）—— 不依赖 upgrade 的寿命。
            if (Plugin.Instance == null)
            {
                return;
            }
            // Set before StartCoroutine because Unity runs the coroutine up to its first yield
            // inside that call. It is reset if the start throws.
            _spawning = true;
            try { Plugin.Instance.StartCoroutine(CSpawnRewardChest(p)); }
            catch (Exception e) { _spawning = false; D.Err("[HOT] 启动大宝箱协程失败：" + e.Message); }
        }
        private static IEnumerator CSpawnRewardChest(Character p)
        {
            // 箱子生成不了时，退化为在玩家原位置直接掉落奖励。
            Vector3 basePos = p != null ? p.transform.position : Vector3.zero;
            try
            {
                string how;
                Vector3 pos = FindChestSpot(p, out how);
                string addr = ChestAddress();
                D.Line("[HOT] 正面：生成大宝箱 " + addr + " @ " + pos.x.ToString("F1") + "," + pos.y.ToString("F1") + "（" + how + "）");
                AsyncOperationHandle<GameObject> h = default(AsyncOperationHandle<GameObject>);
                bool started = false;
                try { h = Addressables.LoadAssetAsync<GameObject>(addr); started = true; }
                catch (Exception e) { D.Err("[HOT] 大宝箱加载请求失败：" + e.Message); }
                if (started)
                {
                    // 最多等约 900 帧，防异常挂死。
                    int guard = 0;
                    while (!h.IsDone && guard++ < 900) yield return null;
                    if (h.IsDone && h.Status == AsyncOperationStatus.Succeeded && h.Result != null)
                    {
                        GameObject inst = UnityEngine.Object.Instantiate(h.Result, pos, Quaternion.identity);
                        if (!inst.activeSelf) inst.SetActive(true);
                        // Parenting with world position kept keeps the chest at its spot and ties
                        // its lifetime to the map object.
                        try { if (Map.Instance != null) inst.transform.SetParent(Map.Instance.transform, true); }
                        catch { }
                        inst.name = "HeadsOrTailsChest";
                        BossChest? bc = inst.GetComponent<BossChest>();
                        if (bc == null) bc = inst.GetComponentInChildren<BossChest>(true);
                        if (bc != null)
                        {
                            // Added to the root. ChestInteractPrefix looks it up with
                            // GetComponentInParent from the BossChest, so this works whether
                            // BossChest sits on the root or on a child.
                            inst.AddComponent<HotChestMarker>();
                            // 接管 handle，随这只箱的 GameObject 销毁一起释放。
                            ReleaseAddressableHandleOnDestroy.Reserve(inst, h);
                            try { bc.Activate(); } catch { }
                            D.Line("[HOT] 正面：大宝箱已生成 —— 走过去打开，箱里会摆出装备/头骨/精华各 1 件（三选一）");
                            yield break;
                        }
                        else
                        {
                            D.Err("[HOT] 大宝箱 prefab 上没有 BossChest → 退化为直接掉落");
                            // Without a BossChest nothing could be opened, so the instance is
                            // destroyed and the handle released before falling through to the
                            // direct drop.
                            UnityEngine.Object.Destroy(inst);
                            try { if (h.IsValid()) Addressables.Release(h); } catch { }
                        }
                    }
                    else
                    {
                        D.Err("[HOT] 大宝箱 prefab 没加载成功（status=" + h.Status + "）→ 退化为直接掉落");
                        try { if (h.IsValid()) Addressables.Release(h); } catch { }
                    }
                }
            }
            finally
            {
                // 始终清旗标
                _spawning = false;
            }
            // 箱子没生成 → 直接在原地掉落奖励
            yield return CDropRewardGear(basePos, false);
        }


        // ===== 自建大宝箱开箱处理 =====
        // 玩家按交互键触发原版 InteractWith → 我们锁住（opened）、音效/动画/延时掉落三选一，并吃掉原版三件掉落。

        // ===== 三选一 =====
        // 拿走一件（拾取 / 分解）或有一件离开地面后，其余的收起（SetActive(false)），不分解、不给材料。
        private static readonly List<Gear> _rewardGroup = new List<Gear>(4);   // 三选一摆出的那几件，便于拿了某一件后收起其它
        /// <summary>
        /// Latch read by OnRewardPicked. MarkRewardGroup resets it to false, and it is set to true
        /// on the first settle or when the map is gone.
        /// </summary>
        private static bool _rewardConsumed;    // 本组只结算一次（拾取 / 分解 / 收起双保险）
        /// <summary>
        /// Compared against unscaled time, so the 0.3 second throttle still runs while the game's
        /// time scale is changed.
        /// </summary>
        private static float _rewardCheckAt;    // 节流「离开地面」轮询（见 FrameUpdate）

        private static void OnRewardPicked(Gear? picked, string how)
        {
            // Pickup and destroy events from any of the pieces, plus the polling fallback, can all
            // arrive; only the first one settles.
            if (_rewardConsumed) return;
            _rewardConsumed = true;
            int cleared = 0;
            for (int i = 0; i < _rewardGroup.Count; i++)
            {
                Gear? g = _rewardGroup[i];
                // The chosen piece is left as it is. The others are made non-destructible, their
                // motion is paused and they are deactivated rather than destroyed, so no materials
                // come from them.
                if (g == null || g == picked) continue;
                try
                {
                    g.destructible = false;
                    if (g.dropped != null && g.dropped.dropMovement != null) g.dropped.dropMovement.Pause();
                    g.gameObject.SetActive(false);
                    cleared++;
                }
                catch (Exception e) { D.Err("[HOT] 收起未选中的奖励失败：" + e.Message); }
            }
            _rewardGroup.Clear();
            D.Line("[HOT] 三选一：" + how + "「" + (picked != null ? picked.displayName : "?") + "」→ 其余 " + cleared + " 件已消失（不分解、不给材料）");
        }
        // 兜底轮询（节流 0.3 秒）：有一件已销毁 / 离开地面 → 结算；Map 已没了 → 直接清空
        private static void CheckRewardGroup()
        {
            if (_rewardGroup.Count == 0) return;
            if (Time.unscaledTime < _rewardCheckAt) return;
            _rewardCheckAt = Time.unscaledTime + 0.3f;
            // Once the map is gone the pieces went with it, so the group is dropped without hiding
            // anything.
            if (Map.Instance == null) { _rewardGroup.Clear(); _rewardConsumed = true; return; }  // 箱子已随 Map 销毁 → 不用收起
            for (int i = 0; i < _rewardGroup.Count; i++)
            {
                Gear? g = _rewardGroup[i];
                // Unity's overloaded null check treats a destroyed piece as null. That settles
                // with no chosen piece, so every remaining piece is hidden.
                if (g == null) { OnRewardPicked(null, "已销毁"); return; }
                // The first piece found off the ground counts as the chosen one and the scan
                // stops.
                try { if (g.state != Gear.State.OnGround) { OnRewardPicked(g, "离开地面"); break; } }
                catch { /* 读 state 若报错就忽略（不影响其它件） */ }
            }
        }
        // 抽一件：随机品级 → 从 GearManager 按 type 按品级抽一件 GearReference；该品级取不到就退到 Common 再试。
        private static bool TryPickOne(Gear.Type type, System.Random rnd, out GearReference? reference, out Rarity rarity)
        {
            reference = null;
            rarity = Rarity.Common;
            // 随机品级（关卡 gearPossibilities → containerPossibilities）
            Rarity expectedRarity = Rarity.Common;
            try
            {
                // Two steps: the stage's table picks a stage rarity, then the settings table for
                // that rarity picks the final one. Both draw from the shared rnd, and any failure
                // falls back to Common.
                Rarity stageRarity = Singleton<Service>.Instance.levelManager.currentChapter.currentStage.gearPossibilities.Evaluate(rnd);
                expectedRarity = Settings.instance.containerPossibilities[stageRarity].Evaluate(rnd);
            }
            catch { expectedRarity = Rarity.Common; }
            GearManager gm = Singleton<Service>.Instance.gearManager;
            if (gm == null) return false;
            try
            {
                GearReference? gearRef = TakeOfType(gm, rnd, type, expectedRarity);
                // A second draw at Common runs only when the first rarity found nothing.
                if (gearRef == null && expectedRarity != Rarity.Common) gearRef = TakeOfType(gm, rnd, type, Rarity.Common);
                if (gearRef == null) return false;
                reference = gearRef;
                rarity = expectedRarity;
                return true;
            }
            catch (Exception e) { D.Err("[HOT] 抽取 " + type + "/" + expectedRarity + " 失败：" + e.Message); }
            return false;
        }
        private static GearReference? TakeOfType(GearManager gm, System.Random rnd, Gear.Type t, Rarity rarity)
        {
            // Item and any other type go to the item pool.
            switch (t)
            {
                case Gear.Type.Weapon: return gm.GetWeaponToTake(rnd, rarity);
                case Gear.Type.Quintessence: return gm.GetQuintessenceToTake(rnd, rarity);
                default: return gm.GetItemToTake(rnd, rarity);
            }
        }

        // 大宝箱标记组件（挂在自建 chest 根物体上）
        internal sealed class HotChestMarker : MonoBehaviour
        {
            /// <summary>
            /// Lives on the chest object, so it goes away with the chest.
            /// </summary>
            internal bool opened;
        }

        // Level.BossChest::InteractWith（反射挂）—— 只拦我们自建的大宝箱：锁死 + 开箱音效 + 开箱动画 + 掉奖励。
        // 其他大宝箱走原版。
        private static bool ChestInteractPrefix(BossChest __instance)
        {
            // Returning true lets the original InteractWith run, which leaves every other boss
            // chest unchanged.
            if (__instance == null) return true;
            HotChestMarker? marker = __instance.GetComponentInParent<HotChestMarker>();
            if (marker == null) return true;   // 非我们的箱子 → 原版流程
            if (marker.opened) return false;   // 已开 → 吃掉后续（防重复开）
            // Set before any work, so a second interact during the opening delay is swallowed.
            marker.opened = true;
            Vector3 dropPos;
            try
            {
                // 开箱音效
                if (_fInteractSound == null) _fInteractSound = AccessTools.Field(typeof(InteractiveObject), "_interactSound");
                // The sound field is declared on the InteractiveObject base and read from this
                // chest.
                FX.SoundInfo? si = _fInteractSound != null ? _fInteractSound.GetValue(__instance) as FX.SoundInfo : null;
                if (si != null) PersistentSingleton<SoundManager>.Instance.PlaySound(si, __instance.transform.position);
                else D.Line("[HOT] 开箱音效缺失（_interactSound 为 null）");
            }
            catch (Exception se) { D.Err("[HOT] 开箱音效失败：" + se.Message); }
            try { __instance.Deactivate(); } catch (Exception de) { D.Err("[HOT] 开箱动画失败：" + de.Message); }
            // Defaults to the chest's own position and is replaced by its private drop point when
            // one is set.
            dropPos = __instance.transform.position;
            try
            {
                if (_fChestDropPoint == null) _fChestDropPoint = AccessTools.Field(typeof(Level.BossChest), "_dropPoint");
                Transform? dp = _fChestDropPoint != null ? _fChestDropPoint.GetValue(__instance) as Transform : null;
                if (dp != null) dropPos = dp.position;
            }
            catch { }
            // Hosted on the plugin object, so the delay and drop do not depend on the chest object
            // staying alive.
            try { Plugin.Instance.StartCoroutine(CChestReward(dropPos)); }
            catch (Exception e) { D.Err("[HOT] 开箱奖励协程启动失败：" + e.Message); }
            return false;   // 取消原版 InteractWith
        }

        // 自建大宝箱开箱：等开箱动画约 1.2 秒
        private static IEnumerator CChestReward(Vector3 dropPos)
        {
            // Counts unscaled delta time, so the 1.2 second wait is real time whatever the time
            // scale.
            float t = 0f;
            while (t < 1.2f) { t += Time.unscaledDeltaTime; yield return null; }
            yield return CDropRewardGear(dropPos, true); // burst = 弹出动画
        }

        // 掉落装备/头骨/精华各 1 件（三选一）。
        // burst=true → 先 Pause 再 SetMultipleRewardMovement(1f) + Move()（弹出动画）。
        private static IEnumerator CDropRewardGear(Vector3 pos, bool burst)
        {
            // While this is set SpawnRewardChest ignores new heads results. The finally clears it
            // on every exit, including the early yield break when nothing could be drawn.
            _dropping = true;    // 标记「奖励掉落中」
            try
            {
            // 奖励类型顺序：装备 → 头骨 → 精华。
            Gear.Type[] types = new Gear.Type[] { Gear.Type.Item, Gear.Type.Weapon, Gear.Type.Quintessence };
            // 固定种子：同存档同关/层/路径开出的东西相同。
            System.Random rnd = FixedRnd(RewardSalt);
            // Calls FixedSeed again only for the log; on an unchanged stage this matches the seed
            // behind rnd.
            D.Line("[HOT] 三选一：开始抽取（固定种子 " + FixedSeed(RewardSalt) + "）");
            // 先抽 GearReference 并 LoadAsync，等加载完再交给 LevelManager.DropGear。
            List<GearRequest> requests = new List<GearRequest>(3);
            // A label is added only together with its request, so the two lists stay
            // index-aligned.
            List<string> labels = new List<string>(3);
            for (int i = 0; i < types.Length; i++)
            {
                try
                {
                    GearReference? gearRef;
                    Rarity rarity;
                    // One rnd is shared by all three picks, so each pick's draws change what the
                    // next pick gets.
                    if (!TryPickOne(types[i], rnd, out gearRef, out rarity))
                    {
                        D.Line("[HOT] 三选一：当前没有可抽的 " + types[i] + "，本次少出一件");
                        continue;
                    }
                    labels.Add(types[i].ToString() + "/" + rarity + "/" + (gearRef != null ? gearRef.name : "?"));
                    // TryPickOne returned true, so gearRef is non-null here.
                    requests.Add(gearRef!.LoadAsync());
                }
                catch (Exception e) { D.Err("[HOT] 抽取 " + types[i] + " 失败：" + e.Message); }
            }
            if (requests.Count == 0)
            {
                D.Err("[HOT] 正面奖励：没有可用的装备/头骨/精华 —— 本次不发东西");
                yield break;
            }
            // 等所有 GearRequest 就绪
            int guard = 0;
            // Proceeds after about 900 frames even if some requests are unfinished; the loop below
            // releases those.
            while (guard++ < 900)    // 约 900 帧上限防挂死
            {
                bool all = true;
                for (int i = 0; i < requests.Count; i++)
                {
                    if (!requests[i].isDone) { all = false; break; }
                }
                if (all) break;
                yield return null;
            }
            List<Gear> gears = new List<Gear>(requests.Count);
            List<DropMovement> movers = new List<DropMovement>(requests.Count);
            LevelManager lm = Singleton<Service>.Instance.levelManager;
            // Checked once after waiting. If the map is gone, every request is released and
            // nothing drops.
            bool canDrop = lm != null && Map.Instance != null;
            for (int i = 0; i < requests.Count; i++)
            {
                GearRequest req = requests[i];
                string label = i < labels.Count ? labels[i] : "?";
                try
                {
                    if (!canDrop || !req.isDone || req.asset == null)
                    {
                        try { req.Release(); } catch { }
                        D.Err("[HOT] 正面奖励加载失败 / 超时 / 地图已切换 —— 这件没发（" + label + "）");
                        continue;
                    }
                    // Non-null because canDrop required a level manager.
                    Gear? gear = lm!.DropGear(req, pos);
                    if (gear == null)
                    {
                        D.Err("[HOT] 正面奖励掉落返回 null —— 这件没发（" + label + "）");
                        continue;
                    }
                    gears.Add(gear);
                    if (gear.dropped != null && gear.dropped.dropMovement != null)
                    {
                        movers.Add(gear.dropped.dropMovement);
                    }
                    // 挂 BOSS 奖励特效
                    try
                    {
                        if (gear.dropped != null)
                        {
                            // 弹出提示的纵向偏移设为 float.MaxValue
                            gear.dropped.additionalPopupUIOffsetY = float.MaxValue;
                            // Added to the dropped object for every piece that has one, whichever
                            // path started the drop.
                            gear.dropped.gameObject.AddComponent<FX.BossRewardEffect>();
                        }
                    }
                    catch (Exception fe) { D.Err("[HOT] BOSS 奖励特效挂载失败：" + fe.Message); }
                    D.Line("[HOT] 正面奖励已掉落：" + label + " → 「" + gear.displayName + "」(" + gear.type + "/" + gear.rarity + ") @ " + pos.x.ToString("F1") + "," + pos.y.ToString("F1"));
                }
                catch (Exception e) { D.Err("[HOT] 掉落奖励失败（" + label + "）：" + e.Message); }
            }
            // 弹出动画：burst 时每件 Pause → SetMultipleRewardMovement + Move；多件再拉开水平间隔。
            if (movers.Count > 0)
            {
                try
                {
                    // Only the chest path asks for burst. The fallback drop at the player's feet
                    // skips the pop-out motion.
                    if (burst)
                    {
                        for (int m = 0; m < movers.Count; m++)
                        {
                            movers[m].Pause();
                            movers[m].SetMultipleRewardMovement(1f);
                            movers[m].Move();
                        }
                    }
                    // Spaces the pieces horizontally only when more than one moved.
                    if (movers.Count > 1) DropMovement.SetMultiDropHorizontalInterval(movers);
                }
                catch (Exception e) { D.Err("[HOT] 宝箱弹出动画失败：" + e.Message); }
            }
            // 登记奖励组：拿走一件，其余收起
            if (gears.Count > 0) MarkRewardGroup(gears);
            }
            finally { _dropping = false; }
        }
        // 登记这一次奖励组：任何一件被拾取（onLoot）/ 被分解（onDestroy）→ 其余收起；都没碰则由 CheckRewardGroup 兜底
        private static void MarkRewardGroup(List<Gear> gears)
        {
            // Replaces any earlier group outright; an unsettled earlier group is forgotten without
            // being hidden.
            _rewardGroup.Clear();
            _rewardGroup.AddRange(gears);
            _rewardConsumed = false;
            for (int i = 0; i < gears.Count; i++)
            {
                Gear? g = gears[i];
                if (g == null || g.dropped == null) continue;   // 没挂上实体（异常）→ 由 CheckRewardGroup 兜底
                // Each handler keeps its own gear reference, so a pickup or destroy reports
                // exactly that piece as the chosen one.
                Gear captured = g;
                g.dropped.onLoot += (Characters.Character c) => OnRewardPicked(captured, "拾取");
                g.dropped.onDestroy += (Characters.Character c) => OnRewardPicked(captured, "分解");
            }
            D.Line("[HOT] 三选一：箱子里摆出 " + gears.Count + " 件，拿走一件，其余消失");
        }
    }
}
#nullable disable
