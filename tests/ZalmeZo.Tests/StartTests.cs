/*
 * Checks the plugin's start-up and the rows it adds to the pause menu's settings panel. The start
 * log and config file come from Host. The master switch and monster health rows are found on a
 * settings panel built by hand. The tests also cover the periodic perf report and the single [MOD]
 * line added to some localized descriptions. The "plugin" collection keeps these tests from
 * running in parallel with others in it, since they share static switches and one config file.
 * Every test that changes a switch or row therefore restores it in a finally block.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Characters;
using GameResources;
using HarmonyLib;
using TMPro;
using UI.Pause;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ZalmeZo.Tests
{
    [Collection("plugin")]
    public class StartTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so Game.Clear() runs before every test and
        /// not once per class.
        /// </summary>
        public StartTests() { Game.Clear(); }

        /// <summary>
        /// Counts literal occurrences. Regex.Escape makes the brackets in "[OK]" or "[MOD]" match
        /// as plain characters instead of a character class, so "[OK] a [OK]" counts 2.
        /// </summary>
        private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        /// <summary>
        /// SetParent with false keeps the local values. The world position is then set to x 100 and
        /// the given y, so the panel's rows fall top to bottom at 560, 500, 440.
        /// </summary>
        private static RectTransform NewRect(string name, Transform parent, float y)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            go.transform.position = new Vector3(100, y, 0);
            return go.GetComponent<RectTransform>();
        }

        /// <summary>The pause menu's settings panel as the game lays it out: the timer row and two buttons.</summary>
        private static Settings NewSettingsPanel()
        {
            // The panel stays inactive while its children and private fields are filled in. Awake
            // and OnEnable of Settings, and anything hooked to them, are deferred until
            // SetActive(true), so they see all three fields already set.
            var panel = new GameObject("Settings", typeof(RectTransform));
            panel.SetActive(false);
            Settings settings = panel.AddComponent<Settings>();
            RectTransform row = NewRect("ShowTimer", panel.transform, 560);
            Selection timer = row.gameObject.AddComponent<Selection>();
            NewRect("Label", row, 560).gameObject.AddComponent<TextMeshProUGUI>().text = "显示计时器";
            Button reset = NewRect("ResetData", panel.transform, 500).gameObject.AddComponent<Button>();
            Button resetCutscene = NewRect("ResetCutsceneData", panel.transform, 440).gameObject.AddComponent<Button>();
            // The fields are private, so AccessTools sets them by reflection. A name that doesn't
            // match Settings gives a null field, and SetValue then throws.
            AccessTools.Field(typeof(Settings), "_showTimer").SetValue(settings, timer);
            AccessTools.Field(typeof(Settings), "_resetData").SetValue(settings, reset);
            AccessTools.Field(typeof(Settings), "_resetCutsceneData").SetValue(settings, resetCutscene);
            panel.SetActive(true);
            return settings;
        }

        [Fact]
        public void J01_StartInstallsEveryPatchAndPassesTheSelfCheck()
        {
            // The start log must hold no failure or error marker. It must contain the two
            // patch-count lines with their expected numbers, exactly sixteen [OK] self-check lines
            // and the closing init line.
            string log = Host.StartLog;
            Assert.DoesNotMatch("挂载失败|找不到|缺件|Install 异常|\\[FAIL\\]|\\[Error", log);
            Assert.Matches("已成功打补丁的方法数 = \\d+（期望 126）", log);
            Assert.Contains("补丁方法 24 个（期望 24）", log);
            Assert.Equal(16, Count(log, "[OK]"));
            Assert.Contains("ZalmeZo 初始化完成", log);
            // Each listed key must already appear in the config as "Key = ", so start-up writes
            // every setting whether or not it was changed.
            string cfg = File.ReadAllText(Host.ConfigPath);
            foreach (string key in new[] { "GearModEnabled", "PerfLog", "MonsterHealthScale", "ImpBurnRadius", "JinguDiag", "ModEnabled", "PageByWheel" })
                Assert.Contains(key + " = ", cfg);
        }

        [Fact]
        public void J02_MasterSwitchRowTurnsEveryPatchOffAndOnAndSaves()
        {
            Settings settings = NewSettingsPanel();
            // The row is looked up by name under the panel, so it exists only if the plugin added
            // it when the panel was activated.
            Transform row = settings.transform.Find("ModToggleRow");
            Assert.NotNull(row);
            Assert.Equal("MOD 总开关", row.GetComponentsInChildren<TMP_Text>(true).First().text);
            // A known original text makes the switch visible. With the mod off the description
            // must come back unchanged, and with it on it gains a [MOD] line.
            Localization.SetString("weapon/Samurai_2/desc", "原文");
            Selection toggle = row.GetComponent<Selection>();
            try
            {
                // Selection value 0 is off and 1 is on. Setting it must at once clear
                // ModToggle.On, restore the description and save ModEnabled = false.
                toggle.value = 0;
                Assert.False(ModToggle.On);
                Assert.Equal("原文", Localization.GetLocalizedString("weapon/Samurai_2/desc"));
                Assert.Contains("ModEnabled = false", File.ReadAllText(Host.ConfigPath));
            }
            finally
            {
                // ModToggle.On is static, so the switch is put back on even when an assertion
                // above fails. Later tests expect the mod enabled.
                toggle.value = 1;
            }
            Assert.True(ModToggle.On);
            Assert.Contains("[MOD]", Localization.GetLocalizedString("weapon/Samurai_2/desc"));
            Assert.Contains("ModEnabled = true", File.ReadAllText(Host.ConfigPath));
        }

        [Fact]
        public void J03_MonsterHealthRowScalesMonstersOnly()
        {
            // Player, monster and summoned character all start at 100 health, so a change on any
            // but the monster shows the scale reaching too far.
            Character player = Game.NewPlayer();
            Character monster = Game.NewMonster(health: 100);
            Character summon = Game.NewMonster("Summon", 100, Character.Type.Summoned);
            Transform panel = NewSettingsPanel().transform;
            Selection hp = panel.Find("ModHpRow").GetComponent<Selection>();
            Selection toggle = panel.Find("ModToggleRow").GetComponent<Selection>();
            try
            {
                // Row value 1 saves MonsterHealthScale = 2 and doubles both maximum and current
                // health of monsters, 100 becoming 200. The player and the summon stay at 100.
                hp.value = 1;
                Assert.Equal(200, monster.health.maximumHealth);
                Assert.Equal(200, monster.health.currentHealth);
                Assert.Equal(100, player.health.maximumHealth);
                Assert.Equal(100, summon.health.maximumHealth);
                Assert.Contains("MonsterHealthScale = 2", File.ReadAllText(Host.ConfigPath));

                // Switched off: the scaled monster is back to its own maximum, the row only saves.
                toggle.value = 0;
                Assert.Equal(100, monster.health.maximumHealth);
                // While off, value 2 is saved as scale 3 but not applied, even after 0.6 s of game
                // time. Turning the switch back on applies it: 100 x 3 = 300.
                hp.value = 2;
                Game.Run(0.6f);
                Assert.Equal(100, monster.health.maximumHealth);
                Assert.Contains("MonsterHealthScale = 3", File.ReadAllText(Host.ConfigPath));
                toggle.value = 1;
                Game.Run(0.6f);
                Assert.Equal(300, monster.health.maximumHealth);
            }
            finally
            {
                // The switch goes on first and then the scale goes back to value 0, so the monster
                // returns to its own 100 as the final assertion checks.
                toggle.value = 1;
                hp.value = 0;
            }
            Assert.Equal(100, monster.health.maximumHealth);
        }

        [Fact]
        public void J05_PerfLogPrintsPerfLinesEveryFiveSeconds()
        {
            // Mark records the log position so Since(mark) returns only this test's lines. 5.5 s
            // of game time covers one five-second report.
            int mark = Host.Mark;
            // The perf switch is a static config value, so it is turned off again in finally.
            Perf.Log.Value = true;
            try { Game.Run(5.5f); }
            finally { Perf.Log.Value = false; }
            string log = string.Join("\n", Host.Since(mark));
            Assert.Contains("[PERF]", log);
            Assert.Contains("热补丁调用", log);
            Assert.Contains("时间流速 1.00", log);
        }

        [Fact]
        public void J06_DescriptionsGetOneModLineAndOtherKeysStay()
        {
            // Three keys the mod annotates and one it does not all start from the same original
            // text.
            Localization.SetString("weapon/Samurai_2/desc", "原文");
            Localization.SetString("item/ApproachingDeath/desc", "原文");
            Localization.SetString("Upgrade/ContractOfDeath/desc", "原文");
            Localization.SetString("weapon/Skul/desc", "原文");
            foreach (string key in new[] { "weapon/Samurai_2/desc", "item/ApproachingDeath/desc", "Upgrade/ContractOfDeath/desc" })
            {
                // Reading a key twice must give the same text with exactly one [MOD] marker, so
                // repeated lookups never stack the line.
                string first = Localization.GetLocalizedString(key);
                Assert.Equal(1, Count(first, "[MOD]"));
                Assert.Equal(first, Localization.GetLocalizedString(key));
            }
            // The item's added line carries its own specific change, not only a generic marker.
            Assert.Contains("毒杀刻印挂毒半径 2 倍", Localization.GetLocalizedString("item/ApproachingDeath/desc"));
            // A key the mod does not target comes back exactly as set.
            Assert.Equal("原文", Localization.GetLocalizedString("weapon/Skul/desc"));
        }
    }
}
