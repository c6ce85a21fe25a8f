/*
 * Counts treasure chests opened while the player carries the CI-SlimeChest item, and at 10, 30 and
 * 50 opens spawns a marked copy of the Treasure inscription's chest; opening that copy chest drops
 * a duplicate of a random carried item. OnChestOpened is the entry point: it counts each ordinary
 * chest once, then TrySpawnCopyChest claims the next milestone, and a marked chest instead runs
 * TryCopy and the CCopy coroutine, which either keeps the claim or calls RollbackPhase. Progress
 * lives in static fields mirrored into the platform save data through reflection. Tick reads it
 * lazily, OnGameSaved and OnNewRun write it, and OnGameLoaded clears it so the next Tick reads it
 * again. A cloned HUD ability icon shows _count/50 while the item is carried.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Characters;
using Characters.Gear.Items;
using Characters.Gear.Synergy.Inscriptions;
using Characters.Player;
using Level;
using Scenes;
using Services;
using Singletons;
using UI.Hud;
using UnityEngine;

namespace SkulCustomItems
{
    /// <summary>
    /// 史莱姆的宝箱：携带时累计打开宝物箱，达到 10 / 30 / 50 各生成一个复制箱。
    ///
    /// 复制箱是 Treasure 刻印的 _set4chest 实例，挂上 Mark 标记后启用；打开它时从道具栏随机复制一个道具（史莱姆的宝箱本身除外），
    /// 从箱子的出物点掉出，刻印与层数照原道具设置。复制失败时退回档位，下次开箱再补。
    ///
    /// 进度存在平台存档里：累计开箱数 CI_SlimeChest_Total50（0-50）+ 已拿到的复制箱数 CI_SlimeChest_Tiers50（0-3）。
    /// 新键缺失时从旧键（CI_SlimeChest_Claimed / CI_SlimeChest_Count）推导。
    /// 存档检查点写入当前进度；读档后清空内存状态，下一次巡检从存档重读；新的一局清零并写回。
    /// </summary>
    internal static class SlimeChestCopy
    {
        /// <summary>
        /// Matched case-insensitively against Item.name in HasSlimeChest and PickRandom, so the
        /// same string both detects the carried item and keeps it out of the copy pool.
        /// </summary>
        internal const string GearName = "CI-SlimeChest";

        // 累计开箱数 → 复制箱出现的档位：10 / 30 / 50 各一个。
        private static readonly int[] Milestones = { 10, 30, 50 };
        // 累计开箱硬上限 = 最后一个档位 50；复制箱上限 = 3。
        private const int MilestoneCap = 50;
        /// <summary>
        /// TrySpawnCopyChest indexes Milestones with _claimed after checking _claimed &lt;
        /// MaxCopies, so MaxCopies must not exceed Milestones.Length or that lookup goes out of
        /// range.
        /// </summary>
        private const int MaxCopies = 3;

        // 复制道具掉出前至少等待的时间。
        private const float CopyDelaySeconds = 0.5f;
        /// <summary>
        /// Tick skips its body until this many seconds of unscaled time have passed, so polling
        /// keeps its pace even when time scale is zero.
        /// </summary>
        private const float TickInterval = 0.25f;

        //   KeyCount：累计开箱数（0..50）
        //   KeyClaimed：已拿到的复制箱个数（0..3）
        private const string KeyCount   = "Save/CI_SlimeChest_Total50";
        /// <summary>
        /// Both keys are read with a default of -1, so a missing key can be told apart from a
        /// stored zero; -1 is what sends PollProgress into the migration and derivation paths.
        /// </summary>
        private const string KeyClaimed = "Save/CI_SlimeChest_Tiers50";
        // 旧版键（已消耗档数 + 本档计数），新键缺失时用来推导累计开箱数。
        private const string KeyCountOld   = "Save/CI_SlimeChest_Count";
        /// <summary>
        /// In the old layout, one key held how many milestone phases had been used up and the other
        /// held the count within the current phase; PollProgress reads them only when the new total
        /// key is absent.
        /// </summary>
        private const string KeyClaimedOld = "Save/CI_SlimeChest_Claimed";

        // 累计开箱数、已拿到的复制箱数
        private static int _count;
        /// <summary>
        /// _count stays within 0..MilestoneCap and _claimed within 0..MaxCopies; _claimed doubles
        /// as the index of the next milestone in Milestones.
        /// </summary>
        private static int _claimed;
        // 刚生成的复制箱占用了一个档位；复制失败时据此退回
        private static bool _phaseConsumed;
        private static int _phaseNeed; // 已消耗本档的阈值（10/30/50）
        /// <summary>
        /// -1 means no baseline; it is read only in OnGameSaved to decide whether the checkpoint
        /// message is worth emitting.
        /// </summary>
        private static int _savedCount = -1; // 上次写入存档的总数，仅作检查点日志的差量判断
        // 复制进行中，不再生成新的复制箱
        private static bool _copyInFlight;
        /// <summary>
        /// False means the in-memory values have not been taken from the save yet. PollProgress
        /// sets it only after a successful read, while SaveProgress and OnNewRun set it directly
        /// because their values are authoritative.
        /// </summary>
        private static bool _loaded;
        /// <summary>
        /// Unscaled-time deadline for the next Tick body run.
        /// </summary>
        private static float _nextTick;
        /// <summary>
        /// Shared by every catch block, so once any three failures have been counted, no later
        /// catch in any method reaches its D.Err call.
        /// </summary>
        private static int _err;
        /// <summary>
        /// Limit the spawn and copy messages to 8 and 12 per run; OnNewRun resets both.
        /// </summary>
        private static int _spawnLog;
        private static int   _copyLog;
        /// <summary>
        /// Keeps the save-progress message to one per load; OnGameLoaded and OnNewRun clear it.
        /// </summary>
        private static bool  _loadLogged;
        /// <summary>
        /// Cached reflection handles for the private Treasure._set4chest and
        /// TreasureChest._dropPoint fields, looked up on first use.
        /// </summary>
        private static FieldInfo _fChestPrefab;
        private static FieldInfo _fDropPoint;
        // 存档（反射 PersistentData）
        private static Type       _pmType;
        /// <summary>
        /// The PlatformManager instance found in the scene. Unity's null comparison also treats a
        /// destroyed object as null, which makes PlatformData search again.
        /// </summary>
        private static UnityEngine.Object _pmCache;
        /// <summary>
        /// Cached on first use; _pData is taken from the runtime type of the first platform object
        /// seen.
        /// </summary>
        private static PropertyInfo _pPlatform, _pData;
        /// <summary>
        /// GetInt/SetInt(string, int) on the data object, plus the optional parameterless
        /// SaveDataToFile used by SaveProgress.
        /// </summary>
        private static MethodInfo _mGetInt, _mSetInt, _mSaveFile;
        // HUD 进度图标
        private static AbilityIcon _hudIcon;
        private static UnityEngine.Sprite _hudSprite;
        private static FieldInfo _fIconPrefab, _fStackText;
        private static int _hudLog;

        /// <summary>
        /// Finds Platforms.PlatformManager by name in every loaded assembly and caches the first
        /// match; if none is found, the scan runs again on the next call.
        /// </summary>
        private static void ResolvePlatformType()
        {
            if (_pmType != null)
                return;
            foreach (System.Reflection.Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = asm.GetType("Platforms.PlatformManager", false);
                if (t != null)
                {
                    _pmType = t;
                    return;
                }
            }
        }

        /// <summary>
        /// Walks PlatformManager instance → platform → data, returning null at the first missing
        /// link. It returns the data object only when both GetInt and SetInt were resolved, so
        /// callers can invoke _mGetInt and _mSetInt without null checks.
        /// </summary>
        private static object PlatformData()
        {
            try
            {
                ResolvePlatformType();
                if (_pmType == null)
                    return null;
                if (_pmCache == null)
                {
                    // The scene search runs only while no instance is cached, and the platform
                    // property and save method are looked up again with each new instance.
                    _pmCache = UnityEngine.Object.FindObjectOfType(_pmType);
                    if (_pmCache == null)
                        return null;
                    _pPlatform = _pmType.GetProperty("platform", BindingFlags.Public | BindingFlags.Instance);
                    _mSaveFile = _pmType.GetMethod("SaveDataToFile", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                }
                if (_pPlatform == null)
                    return null;
                object platform = _pPlatform.GetValue(_pmCache, null);
                if (platform == null)
                    return null;
                if (_pData == null)
                    _pData = platform.GetType().GetProperty("data", BindingFlags.Public | BindingFlags.Instance);
                if (_pData == null)
                    return null;
                object data = _pData.GetValue(platform, null);
                if (data == null)
                    return null;
                if (_mGetInt == null || _mSetInt == null)
                {
                    Type t = data.GetType();
                    _mGetInt = t.GetMethod("GetInt", new Type[] { typeof(string), typeof(int) });
                    _mSetInt = t.GetMethod("SetInt", new Type[] { typeof(string), typeof(int) });
                }
                // If either accessor is missing, every call returns null. All callers treat null
                // as "save not reachable" and skip their read or write.
                return (_mGetInt != null && _mSetInt != null) ? data : null;
            }
            catch (Exception e)
            {
                // Any reflection or invocation failure is reported and turned into a null result
                // instead of propagating into Tick or OnChestOpened.
                if (_err++ < 3)
                    D.Err("[史莱姆的宝箱] 取平台存档失败: " + e.Message);
                return null;
            }
        }

        // 读进度：总数从 CI_SlimeChest_Total50 读，缺失时由旧键推导；已拿复制箱数从 CI_SlimeChest_Tiers50 读，缺失时按已达到的阈值个数推算。
        private static void PollProgress()
        {
            // Once a read has succeeded, only OnGameLoaded can trigger another one, by clearing
            // _loaded.
            if (_loaded)
                return;
            // The read waits until a level player exists, so values are not taken before the save
            // has been applied to a level.
            if (PlayerOrNull() == null)
                return;
            object data = PlatformData();
            if (data == null)
                return;
            try
            {
                // A missing key comes back as -1. A stored negative count is treated the same way
                // and goes through migration too.
                int count   = (int)_mGetInt.Invoke(data, new object[] { KeyCount,   -1 });
                int claimed = (int)_mGetInt.Invoke(data, new object[] { KeyClaimed, -1 });
                if (count < 0)
                {
                    int oldC = (int)_mGetInt.Invoke(data, new object[] { KeyClaimedOld, 0 });
                    int oldN = (int)_mGetInt.Invoke(data, new object[] { KeyCountOld,   0 });
                    // 旧的"已消耗档数"折算成该档的起点，再加上本档计数
                    int migrated;
                    // Old consumed phases map to the start of the next phase. For example, oldC 1
                    // with oldN 7 gives 10+7 = 17, and oldC 2 with oldN 5 gives 35. Three or more
                    // consumed phases give 60, which the cap below reduces to 50.
                    if (oldC > 0)
                    {
                        switch (oldC)
                        {
                            case 2:  migrated = 30; break;
                            case 1:  migrated = 10; break;
                            default: migrated = 60; break;
                        }
                    }
                    else
                    {
                        migrated = 0;
                    }
                    // Math.Max ignores a negative old phase count instead of letting it lower the
                    // total.
                    count = migrated + Math.Max(0, oldN);
                    if (count > MilestoneCap) count = MilestoneCap;
                    // The migration message appears only when an old key actually held progress; a
                    // fresh save simply starts at zero.
                    if (oldC > 0 || oldN > 0)
                        D.Info("[史莱姆的宝箱] 旧分档存档迁移 → 累计开箱 " + count + "（旧：已消耗 " + oldC + " 档 + 本档 " + oldN + "）");
                }
                _count = count;
                if (_count < 0) _count = 0;
                if (_count > MilestoneCap) _count = MilestoneCap;
                // Without a claimed record, every milestone already reached counts as collected.
                // For example, a count of 35 passes 10 and 30, stops at 50, and gives 2, so no
                // copy chest is spawned for past milestones.
                if (claimed < 0)
                {
                    // 没有记录：已达到的阈值都算作已拿过
                    claimed = 0;
                    for (; claimed < Milestones.Length && _count >= Milestones[claimed]; claimed++) { }
                }
                _claimed = claimed;
                if (_claimed > MaxCopies) _claimed = MaxCopies;
                // Setting the baseline equal to the count just read means the next checkpoint only
                // reports a change if chests were opened since.
                _loaded = true;
                _savedCount = _count; // 读档后的基准
                if (!_loadLogged)
                {
                    _loadLogged = true;
                    D.Info("[史莱姆的宝箱] 读到存档进度：累计开箱 " + _count + " / " + MilestoneCap
                        + "，已拿复制箱 " + _claimed + " / " + MaxCopies);
                }
            }
            catch (Exception e)
            {
                // _loaded stays false on failure, so the next Tick tries the read again.
                if (_err++ < 3)
                    D.Err("[史莱姆的宝箱] 读存档进度失败: " + e.Message);
            }
        }

        // 写进度（反射的 PersistentData SetInt）。
        private static void WriteKeys(object data)
        {
            // Changes only the in-memory save data. SaveProgress also flushes it to file, while
            // OnGameSaved relies on the game's own save to persist it.
            _mSetInt.Invoke(data, new object[] { KeyCount,   _count   });
            _mSetInt.Invoke(data, new object[] { KeyClaimed, _claimed });
            _savedCount = _count;
        }

        // 存档检查点：把当前累计开箱数与已拿复制箱数写进存档键
        internal static void OnGameSaved()
        {
            try
            {
                // Skipping until a read has succeeded keeps the zeros left by OnGameLoaded from
                // overwriting the stored progress.
                if (!_loaded) return;
                if (PlayerOrNull() == null) return;
                object data = PlatformData();
                if (data == null) return;
                // drift only decides whether the message is emitted; the keys are written either
                // way.
                bool drift = _count != _savedCount || _claimed > 0;
                WriteKeys(data);
                if (drift && D.DiagOn)
                    D.Info("[史莱姆的宝箱] 存档检查点 → 已开箱 " + _count + " 个，已拿复制箱 " + _claimed + " / " + MaxCopies);
            }
            catch (Exception e)
            {
                if (_err++ < 3)
                    D.Err("[史莱姆的宝箱] 检查点写进度失败: " + e.Message);
            }
        }

        // 读档：清空内存进度，下一次巡检从存档重读
        internal static void OnGameLoaded()
        {
            try
            {
                // Clearing _loaded is what makes the next Tick call PollProgress and replace these
                // zeros with the saved checkpoint.
                _loaded = false;
                _count = 0;
                _claimed = 0;
                _savedCount = -1;
                _loadLogged = false;
                D.Info("[史莱姆的宝箱] 读档重进 → 开箱进度回退到存档检查点，重新读取");
            }
            catch (Exception e)
            {
                if (_err++ < 3)
                    D.Err("[史莱姆的宝箱] 读档回退失败: " + e.Message);
            }
        }

        private static void SaveProgress()
        {
            // Marked ready before the write is attempted, so even when no save data is reachable
            // PollProgress will not later replace these values with older stored ones.
            _loaded = true; // 写盘即视为"已就绪"（写的是确定的 _count/_claimed）
            object data = PlatformData();
            if (data == null)
                return;
            try
            {
                WriteKeys(data);
                // The file flush happens only when SaveDataToFile was found; otherwise the keys
                // wait for the game's own save.
                if (_mSaveFile != null)
                    _mSaveFile.Invoke(_pmCache, null);
            }
            catch (Exception e)
            {
                if (_err++ < 3)
                    D.Err("[史莱姆的宝箱] 写存档进度失败: " + e.Message);
            }
        }

        // 定时巡检：未读进度时读存档，并按是否携带史莱姆的宝箱显示/隐藏 HUD 图标
        internal static void Tick()
        {
            try
            {
                // Uses unscaled time so the interval is unaffected by time scale.
                float now = Time.unscaledTime;
                if (now < _nextTick)
                    return;
                _nextTick = now + TickInterval;
                if (!_loaded)
                    PollProgress();
                // Visibility follows the inventory on every tick, so dropping the item hides the
                // icon within one interval and picking it up again shows it.
                RefreshHud(PlayerHasOne());
            }
            catch (Exception e)
            {
                if (_err++ < 3)
                    D.Err("[史莱姆的宝箱] 巡检异常: " + e);
            }
        }

        // 宝箱被打开：复制箱 → 复制道具；其他宝物箱 → 每个箱子只计一次累计开箱
        internal static void OnChestOpened(TreasureChest chest, Character character)
        {
            try
            {
                if (chest == null)
                    return;
                // Copy chests are handled first and return early, so opening them never adds to
                // the count.
                if (IsOurChest(chest))
                {
                    // Setting opened lets FindUnopenedOurs ignore this chest, so the next
                    // milestone's chest is no longer blocked.
                    Mark mark = chest.GetComponent<Mark>();
                    if (mark != null)
                        mark.opened = true;
                    TryCopy(chest, character);
                    return;
                }
                // Tapped is added before the player and inventory checks, so a chest opened
                // without the item equipped is marked and can never be counted later.
                if (chest.GetComponent<Tapped>() != null)
                    return;
                chest.gameObject.AddComponent<Tapped>();
                if (character == null || character.playerComponents == null)
                    return;
                ItemInventory inv = character.playerComponents.inventory.item;
                if (inv == null || inv.items == null)
                    return;
                if (!HasSlimeChest(inv))
                    return;
                // Reads the stored progress before incrementing, so the increment applies to the
                // saved total rather than to zero.
                if (!_loaded)
                    PollProgress();
                // The count stops at 50; later opens still refresh the HUD and still try to spawn,
                // which matters after a rollback.
                if (_count < MilestoneCap)
                    _count++;
                RefreshHud(true);
                if (D.DiagOn)
                    D.Info("[史莱姆的宝箱] 累计开箱 " + _count + " / " + MilestoneCap);
                TrySpawnCopyChest(character);
            }
            catch (Exception e)
            {
                if (_err++ < 3)
                    D.Err("[史莱姆的宝箱] 开箱异常: " + e);
            }
        }

        // 达到下一档阈值且场上没有未打开的复制箱时，在玩家身边生成一个复制箱
        private static void TrySpawnCopyChest(Character player)
        {
            // _claimed selects the milestone to reach next: with _claimed 1, a chest spawns only
            // once _count is at least 30.
            if (_claimed >= MaxCopies)
                return;
            if (_count < Milestones[_claimed])
                return;
            // No new chest while a copy coroutine is running, and at most one unopened copy chest
            // on the map at a time.
            if (_copyInFlight)
                return;
            Map map = Map.Instance;
            if (map == null)
                return;
            if (FindUnopenedOurs(map) != null)
                return;
            // Without a Treasure inscription instance on the player there is no prefab; the error
            // is reported once and the spawn is retried on the next opened chest.
            TreasureChest prefab = ChestPrefabOrNull(player);
            if (prefab == null)
            {
                if (D.Once("slime-chest-prefab"))
                    D.Err("[史莱姆的宝箱] 拿不到大宝箱 prefab（Treasure._set4chest），复制箱不生成");
                return;
            }
            Vector3 pos = PlayerGroundPoint(player);
            // Parented to the map transform, so the chest belongs to the current map's hierarchy,
            // where FindUnopenedOurs searches for it.
            TreasureChest copy = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity, map.transform);
            if (copy == null)
            {
                D.Err("[史莱姆的宝箱] 生成复制箱失败");
                return;
            }
            // The Mark is attached before activation, so IsOurChest already recognizes the chest
            // however soon it is opened.
            copy.gameObject.AddComponent<Mark>();
            if (!copy.activated)
                copy.Activate();
            if (_spawnLog < 8)
            {
                _spawnLog++;
                D.Info("[史莱姆的宝箱] 累计开箱 " + _count + " / " + MilestoneCap + " → 生成复制箱（第 " + (_claimed + 1) + " / " + MaxCopies
                    + " 个，位置 " + pos.x.ToString("0.0") + ", " + pos.y.ToString("0.0") + "）");
            }
            // The milestone is claimed at spawn time; _phaseConsumed records that the claim can
            // still be undone until a copy succeeds.
            _phaseNeed = Milestones[_claimed];
            _phaseConsumed = true;
            _claimed++;
            RefreshHud(true);
        }

        // 复制失败：退回刚占用的档位，下一个宝物箱打开时再补
        private static void RollbackPhase()
        {
            // Does nothing once a copy has succeeded (the flag is cleared there), so a later
            // failure cannot undo a claim that was delivered.
            if (!_phaseConsumed)
                return;
            _phaseConsumed = false;
            // Decrementing _claimed moves back to the same milestone. Because _count is already
            // past it, the next counted chest spawns a replacement.
            if (_claimed > 0)
                _claimed--;
            _phaseNeed = 0;
            RefreshHud(true);
            D.Info("[史莱姆的宝箱] 复制没成功 → 退回档位（累计仍是 " + _count + " / " + MilestoneCap + "），下一个宝物箱打开时再补一个");
        }

        private static void TryCopy(TreasureChest chest, Character character)
        {
            if (character == null || character.playerComponents == null)
                return;
            ItemInventory inv = character.playerComponents.inventory.item;
            if (inv == null || inv.items == null)
                return;
            // An inventory holding only the Slime Chest item yields nothing to copy, which counts
            // as a failed copy.
            Item target = PickRandom(inv);
            if (target == null)
            {
                D.Info("[史莱姆的宝箱] 道具栏里没有可复制的道具（装备本身被排除）");
                RollbackPhase();
                return;
            }
            if (Plugin.Host == null)
                return;
            // The drop point is read now, before the coroutine's delay.
            Plugin.Host.StartCoroutine(CCopy(character, target, ChestDropPoint(chest)));
        }

        private static TreasureChest FindUnopenedOurs(Map map)
        {
            try
            {
                // The true argument includes inactive objects, so a disabled but unopened copy
                // chest still blocks a new spawn.
                foreach (Mark mark in map.GetComponentsInChildren<Mark>(true))
                {
                    if (mark == null || mark.opened)
                        continue;
                    // The chest is looked up on the marker's own object first, then on its
                    // parents.
                    TreasureChest chest = mark.GetComponent<TreasureChest>();
                    if (chest == null)
                        chest = mark.GetComponentInParent<TreasureChest>();
                    if (chest != null)
                        return chest;
                }
            }
            catch
            {
            }
            // A failed search also returns null, which TrySpawnCopyChest reads as "no unopened
            // copy chest".
            return null;
        }

        // 新的一局：累计清零并写回存档
        internal static void OnNewRun()
        {
            _count = 0;
            _claimed = 0;
            _phaseConsumed = false;
            _phaseNeed = 0;
            // Marked ready before saving, so the next Tick does not read the previous run's values
            // back; SaveProgress then writes and flushes the zeros.
            _loaded = true;
            SaveProgress();
            _spawnLog = 0;
            _copyLog = 0;
            _loadLogged = false;
            D.Info("[史莱姆的宝箱] 新的一局 → 累计开箱清零（0/50，10 / 30 / 50 各出一个复制箱）");
        }

        // 判定：这个箱子是不是我们生成的复制箱
        internal static bool IsOurChest(UnityEngine.Component c)
        {
            return c != null && c.GetComponent<Mark>() != null;
        }

        // 复制箱的落点：玩家面前一格向下贴地；不行就玩家脚下贴地；都不行就略高于玩家位置。
        private static Vector3 PlayerGroundPoint(Character player)
        {
            Vector3 o = player.transform.position;
            // Probes 1.4 units toward the facing direction and starts 1.2 units up, so the chest
            // lands in front of the player on the ground below.
            float dx = player.lookingDirection == Character.LookingDirection.Right ? 1.4f : -1.4f;
            Vector3 g;
            // If neither probe finds ground, the chest is placed 0.1 units above the player's
            // position.
            if (TryGroundSnap(new Vector3(o.x + dx, o.y + 1.2f, o.z), out g)) return g;
            if (TryGroundSnap(o, out g)) return g;
            return o + new Vector3(0f, 0.1f, 0f);
        }

        private static bool TryGroundSnap(Vector3 p, out Vector3 result)
        {
            result = p;
            try
            {
                // Casts from 1 unit above p straight down for up to 80 units against ground
                // layers; the first probe therefore starts 2.2 units above the player's height.
                RaycastHit2D hit = Physics2D.Raycast(new Vector2(p.x, p.y + 1f), Vector2.down, 80f, Layers.groundMask);
                if (hit.collider == null)
                    return false;
                // Lifted 0.05 units above the hit point, keeping the original z.
                result = new Vector3(hit.point.x, hit.point.y + 0.05f, p.z);
                return true;
            }
            catch
            {
                return false;
            }
        }

        // 大宝箱 prefab：复用 Treasure 刻印的 _set4chest
        private static TreasureChest ChestPrefabOrNull(Character player)
        {
            try
            {
                if (_fChestPrefab == null)
                    _fChestPrefab = typeof(Treasure).GetField("_set4chest", BindingFlags.Instance | BindingFlags.NonPublic);
                if (_fChestPrefab == null)
                    return null;
                // Searches the player's children, including inactive ones, for a Treasure
                // inscription instance; the prefab is read from that instance's private field.
                foreach (InscriptionInstance inst in player.GetComponentsInChildren<InscriptionInstance>(true))
                {
                    if (inst == null || inst.keyword == null)
                        continue;
                    if (inst.keyword.key == Inscription.Key.Treasure)
                        return _fChestPrefab.GetValue(inst) as TreasureChest;
                }
            }
            catch (Exception e)
            {
                if (_err++ < 3)
                    D.Err("[史莱姆的宝箱] 读大宝箱 prefab 失败: " + e.Message);
            }
            return null;
        }

        // 箱子自己的出物点（_dropPoint）；没有就用箱子 transform
        private static Vector3 ChestDropPoint(TreasureChest chest)
        {
            try
            {
                if (_fDropPoint == null)
                    _fDropPoint = typeof(TreasureChest).GetField("_dropPoint", BindingFlags.Instance | BindingFlags.NonPublic);
                // Falls back to the chest's own position when the field is missing, unset or
                // unreadable.
                Transform t = (_fDropPoint != null) ? (_fDropPoint.GetValue(chest) as Transform) : null;
                if (t != null)
                    return t.position;
            }
            catch (Exception e)
            {
                if (_err++ < 3)
                    D.Err("[史莱姆的宝箱] 读箱子出物点失败: " + e.Message);
            }
            return chest.transform.position;
        }

        internal static Character PlayerOrNull()
        {
            try
            {
                // Any exception, such as during scene transitions, is reported as "no player",
                // which makes the callers skip their work.
                Service svc = Singleton<Service>.Instance;
                if (svc == null || svc.levelManager == null)
                    return null;
                return svc.levelManager.player;
            }
            catch
            {
                return null;
            }
        }

        private static bool HasSlimeChest(ItemInventory inv)
        {
            List<Item> items = inv.items;
            for (int i = 0; i < items.Count; i++)
            {
                Item g = items[i];
                if (g == null)
                    continue;
                // A null slot is skipped, and the first name match is enough.
                if (string.Equals(g.name, GearName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        // 道具栏里是否有史莱姆的宝箱
        internal static bool PlayerHasOne()
        {
            try
            {
                Character p = PlayerOrNull();
                if (p == null || p.playerComponents == null)
                    return false;
                ItemInventory inv = p.playerComponents.inventory.item;
                if (inv == null || inv.items == null)
                    return false;
                return HasSlimeChest(inv);
            }
            catch
            {
                return false;
            }
        }

        // 复制目标：道具栏随机一个道具（史莱姆的宝箱本身除外）
        private static Item PickRandom(ItemInventory inv)
        {
            List<Item> items = inv.items;
            List<Item> pool = new List<Item>(items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                Item g = items[i];
                if (g == null)
                    continue;
                if (string.Equals(g.name, GearName, StringComparison.OrdinalIgnoreCase))
                    continue;
                pool.Add(g);
            }
            if (pool.Count == 0)
                return null;
            // Random.Range with integers excludes the upper bound, so each eligible item has an
            // equal chance, including duplicates that occupy separate slots.
            return pool[UnityEngine.Random.Range(0, pool.Count)];
        }

        // 复制过程整体包一层；在途置位、协程 finally 复位
        private static IEnumerator CCopy(Character player, Item target, Vector3 dropFrom)
        {
            // StartCoroutine runs this body up to its first yield immediately, so the flag is
            // already set when TryCopy returns.
            _copyInFlight = true;
            try
            {
                // Yielding the inner iterator runs it as a nested coroutine; the finally block
                // clears the flag after it finishes or exits early through a rollback.
                yield return CCopyInner(player, target, dropFrom);
            }
            finally
            {
                _copyInFlight = false;
            }
        }

        // 核心：加载 target 的道具引用，从开箱位置掉出一个复制，套上原道具的刻印与层数
        private static IEnumerator CCopyInner(Character player, Item target, Vector3 dropFrom)
        {
            // The item's object name is the key passed to GetItemByKey; the display name is only
            // used for the message.
            string key = target.name;
            string shown = SafeName(target);

            GameResources.ItemReference item = null;
            try
            {
                // A lookup exception leaves item null, which then takes the same rollback path as
                // a missing reference.
                item = Singleton<Service>.Instance.gearManager.GetItemByKey(key);
            }
            catch (Exception e)
            {
                D.Err("[史莱姆的宝箱] GetItemByKey(" + key + ") 失败: " + e.Message);
            }
            if (item == null)
            {
                D.Err("[史莱姆的宝箱] 找不到道具引用：" + key);
                RollbackPhase();
                yield break;
            }

            // 等资源加载完成，且至少等满 CopyDelaySeconds
            float deadline = Time.unscaledTime + CopyDelaySeconds;
            GameResources.ItemRequest request = item.LoadAsync();
            // Checks the request once per frame until it is done.
            while (!request.isDone)
                yield return null;
            if (Time.unscaledTime < deadline)
                yield return new WaitForSeconds(deadline - Time.unscaledTime);

            Item dropped = Singleton<Service>.Instance.levelManager.DropItem(request, dropFrom);
            if (dropped == null)
            {
                D.Err("[史莱姆的宝箱] DropItem 返回 null：" + key);
                RollbackPhase();
                yield break;
            }

            // The duplicate takes both inscription keywords of the source item rather than
            // whatever it rolled when dropped.
            dropped.keyword1 = target.keyword1;
            dropped.keyword2 = target.keyword2;

            // 层数：直接把原道具的层数套到掉落物上
            IStackable stackable = target.GetComponentInChildren<IStackable>();
            if (stackable != null)
            {
                IStackable s = dropped.GetComponentInChildren<IStackable>();
                if (s != null)
                    s.stack = stackable.stack;
            }

            // From here on RollbackPhase has no effect, so this milestone's claim stays permanent.
            _phaseConsumed = false; // 复制成功 → 档位确认占用
            RefreshHud(true);
            try
            {
                TrySpawnCopyChest(player);
            }
            catch
            {
            }
            if (_copyLog < 12)
            {
                _copyLog++;
                string stackNote = stackable != null ? "，层数 "+ stackable.stack : "";
                D.Info("[史莱姆的宝箱] 复制成功：「" + shown + "」→ 从箱子掉出（刻印 " + target.keyword1 + " / " + target.keyword2 + stackNote + "，已拿 " + _claimed + " / " + MaxCopies + "）");
            }
        }

        /// <summary>
        /// Falls back to the object name if reading displayName throws.
        /// </summary>
        private static string SafeName(Item item)
        {
            try
            {
                return item.displayName;
            }
            catch
            {
                return item.name;
            }
        }

        // 复制箱标记
        internal sealed class Mark : MonoBehaviour
        {
            /// <summary>
            /// Set when the copy chest is opened; FindUnopenedOurs ignores marked chests with this
            /// set.
            /// </summary>
            internal bool opened;
        }

        // 已计过数的宝箱（同一个箱子只计一次）
        private sealed class Tapped : MonoBehaviour
        {
        }

        // ---- 进度 HUD（角标 = 累计开箱数 / 50）----

        private static string ProgressText()
        {
            // For example "17/50"; this is the stack badge text of the HUD icon.
            return _count + "/" + MilestoneCap;
        }

        /// <summary>
        /// Hiding leaves the icon object in place, and showing creates it on first use. If creation
        /// fails, the next visible refresh tries again.
        /// </summary>
        private static void RefreshHud(bool visible)
        {
            if (!visible)
            {
                if (_hudIcon != null)
                    _hudIcon.gameObject.SetActive(false);
                return;
            }
            if (_hudIcon == null && !CreateHudIcon())
                return;
            _hudIcon.gameObject.SetActive(true);
            // The text is rewritten on every visible refresh, so the badge follows _count as soon
            // as it changes.
            SetStackText(ProgressText());
        }

        // 用 AbilityIconDisplay 的图标 prefab 复制出一个进度图标
        private static bool CreateHudIcon()
        {
            try
            {
                // Every link from scene to icon display must exist; a missing one returns false
                // and the next refresh retries.
                GameBase game = Scene<GameBase>.instance;
                if (game == null || game.uiManager == null)
                    return false;
                HeadupDisplay hud = game.uiManager.headupDisplay;
                if (hud == null)
                    return false;
                AbilityIconDisplay display = hud.abilityIconDisplay;
                if (display == null)
                    return false;
                if (_fIconPrefab == null)
                    _fIconPrefab = typeof(AbilityIconDisplay).GetField("_abilityIconPrefab", BindingFlags.Instance | BindingFlags.NonPublic);
                AbilityIcon prefab = (_fIconPrefab != null) ? (_fIconPrefab.GetValue(display) as AbilityIcon) : null;
                if (prefab == null)
                    return false;
                // Cloned from the display's own icon prefab and parented under it, so it shares
                // the layout and look of the ability icons.
                _hudIcon = UnityEngine.Object.Instantiate(prefab, display.transform);
                if (_hudIcon == null)
                    return false;
                _hudIcon.gameObject.SetActive(true);
                // Placed first among the display's children in sibling order.
                _hudIcon.transform.SetAsFirstSibling();
                _hudIcon.icon = HudSprite();
                // A fill amount of zero keeps the icon's fill overlay empty; the badge text
                // carries the progress.
                _hudIcon.fillAmount = 0f;
                SetStackText(ProgressText());
                if (_hudLog < 4)
                {
                    _hudLog++;
                    D.Info("[史莱姆的宝箱] HUD 进度图标已创建");
                }
                return true;
            }
            catch (Exception e)
            {
                if (_err++ < 3)
                    D.Err("[史莱姆的宝箱] 建 HUD 图标失败: " + e.Message);
                return false;
            }
        }

        private static UnityEngine.Sprite HudSprite()
        {
            if (_hudSprite != null)
                return _hudSprite;
            // The sprite is cached only once found; a missing definition returns null and the
            // lookup is tried again on the next icon creation.
            ItemDef def = ItemDefs.ById("SlimeChest");
            if (def == null)
                return null;
            _hudSprite = IconLibrary.GetIcon(def);
            return _hudSprite;
        }

        private static void SetStackText(string s)
        {
            try
            {
                if (_hudIcon == null)
                    return;
                if (_fStackText == null)
                    _fStackText = typeof(AbilityIcon).GetField("_stackText", BindingFlags.Instance | BindingFlags.NonPublic);
                object t = (_fStackText != null) ? _fStackText.GetValue(_hudIcon) : null;
                if (t == null)
                    return;
                // The text property is resolved on the runtime type of the badge object, so any
                // component with a public settable string text works.
                PropertyInfo p = t.GetType().GetProperty("text", BindingFlags.Public | BindingFlags.Instance);
                if (p != null)
                    p.SetValue(t, s, null);
            }
            catch (Exception e)
            {
                if (_err++ < 3)
                    D.Err("[史莱姆的宝箱] 写图标角标失败: " + e.Message);
            }
        }
    }
}
