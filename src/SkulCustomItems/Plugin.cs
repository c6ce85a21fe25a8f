/*
 * Plugin setup: binds config entries, moves settings over from the old standalone cfg on first
 * run, and installs or removes the Harmony patches under one Harmony instance. Configure must run
 * before Install, because Install reads Enabled and Diag, and D reads Log, which Configure sets.
 * Install patches each patch class separately, counts the patched methods, and then initializes
 * ItemRegistry. D is the shared logging helper for the mod.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using SkulCustomItems.Patches;

namespace SkulCustomItems
{
    static class Plugin
    {
        internal const string Version = "0.12.7";
        internal const string HarmonyId = "com.skul.customitems";

        internal static ManualLogSource Log;
        internal static MonoBehaviour Host;

        internal static ConfigEntry<bool> Enabled, Diag, NaturalDrop;

        /// <summary>
        /// Number of patched target methods Install expects Harmony to report. A mismatch only logs
        /// an error.
        /// </summary>
        const int ExpectedPatches = 24;

        /// <summary>
        /// Created on the first Install and kept after Uninstall, so a later Install reuses the
        /// same id.
        /// </summary>
        static Harmony _harmony;

        const string Section = "自定义道具";
        const string LegacyCfgName = "com.skul.customitems.cfg";

        internal static void Configure(ConfigFile cfg, ManualLogSource log, MonoBehaviour host)
        {
            Log = log;
            Host = host;
            // Checked before any Bind call, so it reflects the file on disk as it was before this
            // run.
            bool firstRun = !CfgHasOurSection(cfg);
            try
            {
                Enabled = cfg.Bind(Section, "Enable", true, "自定义道具总开关（髓印 / 史莱姆的宝箱 / 无形之剑·改）。关掉后不注册任何自定义道具。");
                Diag = cfg.Bind(Section, "Diag", false, "诊断日志：注册/掉落/属性细节。");
                NaturalDrop = cfg.Bind(Section, "NaturalDrop", true, "true = 自定义道具按稀有度进掉落池（宝箱/商店/事件房都能刷到）；false = 只能从测试工具刷出来。");
                Paging.PrevKey = cfg.Bind(Section, "PagePrevKey", "Q", "背包翻页-上一页。填 KeyCode 名（如 Q / PageUp / JoystickButton4），可用英文逗号填多个。");
                Paging.NextKey = cfg.Bind(Section, "PageNextKey", "E", "背包翻页-下一页。同上。");
                Paging.ByWheel = cfg.Bind(Section, "PageByWheel", false, "鼠标滚轮也能翻页（背包打开时生效）。默认关：背包里滚动会被误当翻页，静默切页后又切回，曾把导航搞乱。");
            }
            catch (Exception e) { D.Err("Config 绑定失败: " + e.Message); }
            // Migration runs only when the file had no section of ours, so later runs never
            // override the user's current values.
            if (firstRun) TryMigrateLegacy(cfg);
        }

        /// <summary>
        /// A disabled Enabled stops everything, including ItemRegistry.Init. A null Enabled, left
        /// by a failed bind, counts as enabled.
        /// </summary>
        internal static void Install()
        {
            if (Enabled != null && !Enabled.Value)
            {
                D.Info("自定义道具已禁用（[自定义道具] Enable = false），不注册任何道具");
                return;
            }
            _harmony = _harmony ?? new Harmony(HarmonyId);
            var types = new Type[]
            {
                typeof(Patch_GearResource_Initialize),
                typeof(Patch_Localization),
                typeof(Patch_Reference_LoadAsync),
                typeof(Patch_LevelManager_Drop),
                typeof(Patch_GearManager_Initialize),
                typeof(Patch_ItemSlots_EquipAt),
                typeof(Patch_ItemSlots_Drop),
                typeof(Patch_ItemSlots_Load),
                typeof(Patch_ItemSlots_SaveInit),
                typeof(Patch_ItemSlots_Save),
                typeof(Patch_Panel_OnEnable),
                typeof(Patch_Panel_OnDisable),
                typeof(Patch_Panel_Update),
                typeof(Patch_Panel_UpdateGearInfo),
                typeof(Patch_ItemSelect_OnEnable),
                typeof(Patch_ItemSelect_Update),
                typeof(Patch_TreasureChest_Opened),
                typeof(Patch_TreasureChest_Drop),
                typeof(Patch_Treasure_AttachReward),
                typeof(Patch_Save_ResetAll),
                typeof(Patch_LevelManager_Save),
                typeof(Patch_LevelManager_LoadFromSave)
            };
            int ok = 0, bad = 0;
            // Each class is patched on its own, so one failing target does not block the rest. ok
            // and bad count classes, not methods.
            foreach (var t in types) ok += InstallOne(t, ref bad);
            int applied = 0;
            // Counts the distinct methods patched by this Harmony instance. A method with both a
            // prefix and a postfix counts once.
            foreach (var m in _harmony.GetPatchedMethods())
            {
                applied++;
                if (Diag.Value) D.Info("[PATCHED] " + m.DeclaringType.FullName + "::" + m.Name);
            }
            D.Info("自定义道具 v" + Version + " 已挂载｜补丁类 " + ok + " 个（失败 " + bad + " 个）｜补丁方法 "
                   + applied + " 个（期望 " + ExpectedPatches + "）｜定义 " + ItemDefs.All.Length + " 件");
            if (applied != ExpectedPatches)
                D.Err("补丁方法数与期望不符 —— 对照 [PATCHED] 列表看缺哪个 target（Diag=true 才会列出来）");
            ItemRegistry.Init();
        }

        /// <summary>
        /// Removes only this instance's patches, and does nothing if Install never ran. Errors are
        /// logged rather than thrown.
        /// </summary>
        internal static void Uninstall()
        {
            try
            {
                if (_harmony == null) return;
                _harmony.UnpatchSelf();
                D.Info("[MOD开关] 自定义道具补丁已卸下");
            }
            catch (Exception e) { D.Err("卸下自定义道具补丁失败：" + e.Message); }
        }

        /// <summary>
        /// Advances the two slime chest helpers in a fixed order: first SlimeExtraChest, then
        /// SlimeChestCopy.
        /// </summary>
        internal static void Tick()
        {
            SlimeExtraChest.Tick();
            SlimeChestCopy.Tick();
        }

        static int InstallOne(Type type, ref int bad)
        {
            try { _harmony.PatchAll(type); return 1; }
            catch (Exception e) { bad++; D.Err("PatchAll(" + type.Name + ") 失败：" + e); return 0; }
        }

        /// <summary>
        /// True only when a trimmed line equals the section header. A missing file or any read
        /// error gives false, which counts as a first run.
        /// </summary>
        static bool CfgHasOurSection(ConfigFile cfg)
        {
            try
            {
                var path = cfg == null ? null : cfg.ConfigFilePath;
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return false;
                foreach (var line in System.IO.File.ReadAllLines(path))
                    if (line.Trim() == "[" + Section + "]") return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Parses the old file as simple INI into "section/key" entries, ignoring case; a later
        /// duplicate key replaces an earlier one. Example: "Enable = false" under "[全局]" becomes
        /// "全局/Enable" → "false", which sets Enabled to false.
        /// </summary>
        static void TryMigrateLegacy(ConfigFile cfg)
        {
            bool any = false;
            try
            {
                var dir = System.IO.Path.GetDirectoryName(cfg.ConfigFilePath);
                if (string.IsNullOrEmpty(dir)) return;
                var legacy = System.IO.Path.Combine(dir, LegacyCfgName);
                if (!System.IO.File.Exists(legacy)) return;
                var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string sec = "";
                foreach (var raw in System.IO.File.ReadAllLines(legacy))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
                    // Blank, '#' and ';' lines are skipped, and a bracketed line sets the section
                    // for the lines that follow.
                    if (line[0] == '[' && line[line.Length - 1] == ']') { sec = line.Substring(1, line.Length - 2).Trim(); continue; }
                    var eq = line.IndexOf('=');
                    // Lines with no '=' or an empty key are ignored.
                    if (eq <= 0) continue;
                    map[sec + "/" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
                // Uses | instead of || so every setting is applied, not just the first one that
                // succeeds.
                any |= ApplyBool(map, "全局/Enable", Enabled) | ApplyBool(map, "全局/Diag", Diag) |
                       ApplyBool(map, "全局/NaturalDrop", NaturalDrop) |
                       ApplyStr(map, "道具栏/PagePrevKey", Paging.PrevKey) | ApplyStr(map, "道具栏/PageNextKey", Paging.NextKey) |
                       ApplyBool(map, "道具栏/PageByWheel", Paging.ByWheel);
                // The file is saved only when at least one value was applied. Any failure leaves
                // the defaults in place.
                if (any) { cfg.Save(); D.Info("已从旧 cfg（" + LegacyCfgName + "）迁移自定义道具设置；该文件已不再读取，可删除"); }
            }
            catch (Exception e) { D.Warn("迁移旧 cfg 失败（用默认值）：" + e.Message); }
        }

        /// <summary>
        /// Leaves the entry unchanged when the key is missing or the value is not "true" or "false"
        /// (case ignored).
        /// </summary>
        static bool ApplyBool(Dictionary<string, string> map, string key, ConfigEntry<bool> entry)
        {
            if (entry == null) return false;
            string v;
            bool b;
            if (!map.TryGetValue(key, out v) || !bool.TryParse(v, out b)) return false;
            entry.Value = b;
            return true;
        }

        /// <summary>
        /// An empty legacy value is ignored, so the bound default stays.
        /// </summary>
        static bool ApplyStr(Dictionary<string, string> map, string key, ConfigEntry<string> entry)
        {
            if (entry == null) return false;
            string v;
            if (!map.TryGetValue(key, out v) || v.Length == 0) return false;
            entry.Value = v;
            return true;
        }
    }

    /// <summary>
    /// Logging helpers that add the "[CI] " tag, do nothing before Configure sets Log, and swallow
    /// any logger exception.
    /// </summary>
    static class D
    {
        const string Tag = "[CI] ";

        internal static void Info(string s)
        {
            try { var l = Plugin.Log; if (l != null) l.LogInfo(Tag + s); } catch { }
        }

        internal static void Warn(string s)
        {
            try { var l = Plugin.Log; if (l != null) l.LogWarning(Tag + s); } catch { }
        }

        internal static void Err(string s)
        {
            try { var l = Plugin.Log; if (l != null) l.LogError(Tag + s); } catch { }
        }

        /// <summary>
        /// Returns true the first time a key is seen and false on every later call; keys are never
        /// cleared.
        /// </summary>
        internal static bool Once(string key)
        {
            if (_once.Contains(key)) return false;
            _once.Add(key);
            return true;
        }

        /// <summary>
        /// Stays false until Configure has bound Diag.
        /// </summary>
        internal static bool DiagOn { get { return Plugin.Diag != null && Plugin.Diag.Value; } }

        static readonly HashSet<string> _once = new HashSet<string>();
    }
}
