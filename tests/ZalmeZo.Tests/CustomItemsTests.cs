using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Characters;
using Characters.Abilities;
using Characters.Abilities.CharacterStat;
using Characters.Gear.Items;
using Characters.Gear.Synergy.Inscriptions;
using Characters.Operations;
using Characters.Operations.Fx;
using Characters.Player;
using GameResources;
using HarmonyLib;
using Level;
using Platforms;
using Scenes;
using Services;
using Singletons;
using TMPro;
using UI;
using UI.GearPopup;
using UI.Hud;
using UI.Inventory;
using UnityEngine;
using UnityEngine.AddressableAssets;
using SkulCustomItems.Patches;
using Xunit;
using CI = SkulCustomItems.Plugin;
using Key = Characters.Gear.Synergy.Inscriptions.Inscription.Key;
using SaveData = Data.GameData.Save;

namespace ZalmeZo.Tests
{
    [Collection("plugin")]
    public class CustomItemsTests
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so Game.Clear runs before each one and no
        /// object from an earlier test is left in the scene.
        /// </summary>
        public CustomItemsTests() { Game.Clear(); }

        /// <summary>
        /// Reads and writes private fields by name through Harmony's AccessTools on the object's
        /// runtime type; a misspelled name finds no field and the call then fails with an exception
        /// instead of doing nothing.
        /// </summary>
        private static void Set(object o, string field, object value) => AccessTools.Field(o.GetType(), field).SetValue(o, value);

        private static T Get<T>(object o, string field) => (T)AccessTools.Field(o.GetType(), field).GetValue(o);

        /// <summary>
        /// Created on the first Resource call and reused by every later test; only its item
        /// references carry over, while the prefabs behind their paths are registered anew each
        /// time.
        /// </summary>
        private static GearResource _resource;

        /// <summary>
        /// The game's item table, holding the two items the custom ones are made from; their prefabs
        /// are registered under their paths again for each test (the scene is cleared).
        /// </summary>
        private static GearResource Resource()
        {
            // The sword template is only registered. The knife also gets an AdditionalHit with the
            // Magic attribute and a SpawnEffect, and J87 expects the custom knife made from it to
            // have Physical and hue 140 in their place.
            Template("BasicCarleonSword");
            Item knife = Template("InvisibleKnife");
            var stab = new AdditionalHit();
            var hit = new HitInfo();
            Set(hit, "_attribute", Damage.Attribute.Magic);
            Set(stab, "_additionalHit", hit);
            knife.GetComponentInChildren<AbilityComponent>().ability = stab;
            knife.GetComponentInChildren<AbilityComponent>().gameObject.AddComponent<SpawnEffect>();
            // Only the knife reference is marked obtainable, and J87 expects it first in the Rare
            // pool, ahead of the custom knife.
            if (_resource == null)
            {
                _resource = ScriptableObject.CreateInstance<GearResource>();
                Set(_resource, "_items", new[]
                {
                    new ItemReference { name = "BasicCarleonSword", path = "Items/BasicCarleonSword", rarity = Rarity.Common },
                    new ItemReference { name = "InvisibleKnife", path = "Items/InvisibleKnife", rarity = Rarity.Rare, obtainable = true },
                });
            }
            // Runs on every call, for a newly created table as well as for the reused one.
            _resource.Initialize();
            return _resource;
        }

        /// <summary>An item prefab under its Addressables path, with one stackable ability attached by its attacher.</summary>
        private static Item Template(string name)
        {
            // The child carries one StackableStatBonusComponent and is the only AbilityAttacher in
            // the item's list. The registered path matches the "Items/" + name paths of the
            // references in Resource. J87 checks that the touch stone ends up with no attacher
            // while the custom knife keeps its one.
            Item item = NewItem(name);
            var child = new GameObject("Ability");
            child.transform.SetParent(item.transform, false);
            child.AddComponent<StackableStatBonusComponent>();
            var attachers = new AbilityAttacher.Subcomponents();
            Set(attachers, "_components", new[] { child.AddComponent<AbilityAttacher>() });
            Set(item, "_abilityAttacher", attachers);
            Addressables.Register("Items/" + name, item.gameObject);
            return item;
        }

        private static Item NewItem(string name, Key keyword1 = Key.None, Key keyword2 = Key.None)
        {
            Item item = new GameObject(name).AddComponent<Item>();
            item.keyword1 = keyword1;
            item.keyword2 = keyword2;
            return item;
        }

        /// <summary>The game's services with the player in the level; the gear pools are built.</summary>
        private static Service NewService(Character player)
        {
            // The player may be null, as in J87. Resource must run before gearManager.Initialize,
            // whose pools J87 then reads from the _items field.
            var go = new GameObject("Service");
            Service service = go.AddComponent<Service>();
            service.levelManager = go.AddComponent<LevelManager>();
            service.levelManager.player = player;
            service.gearManager = go.AddComponent<GearManager>();
            Resource();
            service.gearManager.Initialize();
            return service;
        }

        private static Item Drop(string name)
        {
            // Fails the test at once if the name is not in the table. The drop goes through
            // Singleton<Service>.Instance, so NewService must have been called first.
            Assert.True(GearResource.instance.TryGetItemReferenceByName(name, out ItemReference reference));
            ItemRequest request = reference.LoadAsync();
            return Singleton<Service>.Instance.levelManager.DropItem(request, Vector3.zero);
        }

        private static ItemInventory Items(Character player) => player.playerComponents.inventory.item;

        /// <summary>A player holding the named items in their order.</summary>
        private static Character NewHolder(params Item[] items)
        {
            // Items are equipped at indexes 0, 1, 2 and on in argument order, so a touch stone
            // passed first is held in slot 0.
            Character player = Game.NewPlayer();
            NewService(player);
            for (int i = 0; i < items.Length; i++) Items(player).EquipAt(items[i], i);
            return player;
        }

        /// <summary>The HUD's ability icon list, its icon prefab showing a stack text.</summary>
        private static void NewHud()
        {
            // The icon prefab gets a TextMeshProUGUI child as its _stackText, and HudText later
            // reads a counter such as "3/50" from it.
            var game = new GameObject("Game");
            GameBase scene = game.AddComponent<GameBase>();
            scene.uiManager = game.AddComponent<UIManager>();
            scene.uiManager.headupDisplay = game.AddComponent<HeadupDisplay>();
            AbilityIconDisplay display = new GameObject("AbilityIcons").AddComponent<AbilityIconDisplay>();
            display.transform.SetParent(game.transform, false);
            scene.uiManager.headupDisplay.abilityIconDisplay = display;
            AbilityIcon icon = new GameObject("IconPrefab").AddComponent<AbilityIcon>();
            var text = new GameObject("Stack");
            text.transform.SetParent(icon.transform, false);
            Set(icon, "_stackText", text.AddComponent<TextMeshProUGUI>());
            Set(display, "_abilityIconPrefab", icon);
        }

        /// <summary>
        /// The prefab itself has no parent, so only spawned, active icons count. SingleOrDefault
        /// gives null when no icon is shown and throws when more than one is.
        /// </summary>
        private static string HudText() => Object.FindObjectsOfType<AbilityIcon>()
            .Where(i => i.transform.parent != null && i.gameObject.activeInHierarchy)
            .Select(i => i.GetComponentInChildren<TextMeshProUGUI>().text).SingleOrDefault();

        /// <summary>The Treasure inscription of the player, with its big chest and its chest-carrier ability.</summary>
        private static Treasure NewTreasure(Character player, IAbility hasChest)
        {
            // Parented to the player at step 1. _set4chest gets a fresh chest, and _hasChest is
            // the ability that J90 counts on monsters.
            var go = new GameObject("Treasure");
            go.transform.SetParent(player.transform, false);
            Treasure treasure = go.AddComponent<Treasure>();
            treasure.keyword = new Inscription { key = Key.Treasure, step = 1 };
            Set(treasure, "_set4chest", new GameObject("Set4Chest").AddComponent<TreasureChest>());
            Set(treasure, "_hasChest", hasChest);
            return treasure;
        }

        private static TreasureChest NewChest(Map map)
        {
            // Set to Unique and activated before it is returned, and parented under the map, which
            // is where CopyChest searches.
            TreasureChest chest = new GameObject("Chest").AddComponent<TreasureChest>();
            chest.transform.SetParent(map.transform, false);
            Set(chest, "_rarity", Rarity.Unique);
            chest.Activate();
            return chest;
        }

        /// <summary>
        /// A copy chest is told apart from ordinary ones only by a component whose type is named
        /// Mark. With none present the result is null, which J89 takes to mean no copy was made for
        /// that chest.
        /// </summary>
        private static TreasureChest CopyChest(Map map) => map.GetComponentsInChildren<TreasureChest>()
            .FirstOrDefault(c => c.activated && c.GetComponents<MonoBehaviour>().Any(m => m.GetType().Name == "Mark"));

        /// <summary>The inventory panel, open and focused, with its nine cells and its option box.</summary>
        private static (GearElement[] cells, GearOption option) NewPanel()
        {
            // The object stays inactive while the cells and the option box are put into Panel's
            // fields, and it is switched on only at the end, so the panel becomes enabled with
            // them already in place.
            var go = new GameObject("Panel");
            go.SetActive(false);
            Panel panel = go.AddComponent<Panel>();
            GearElement[] cells = Enumerable.Range(0, 9).Select(i => new GameObject("Cell" + i).AddComponent<GearElement>()).ToArray();
            foreach (GearElement cell in cells) cell.transform.SetParent(go.transform, false);
            GearOption option = new GameObject("Option").AddComponent<GearOption>();
            option.transform.SetParent(go.transform, false);
            Set(panel, "_items", cells);
            Set(panel, "_gearOption", option);
            panel.focused = true;
            go.SetActive(true);
            return (cells, option);
        }

        /// <summary>What the option box shows after the cell is selected; null when it is closed.</summary>
        private static object Shown(GearElement cell, GearOption option)
        {
            // Selecting the cell opens the option box for its gear. An empty cell leaves the box
            // closed, so the result is null, as for the third cell of the second page in J91.
            cell.onSelected();
            return option.gameObject.activeSelf ? Get<object>(option, "_gear") : null;
        }

        private static void Press(KeyCode key)
        {
            // Releasing after one frame matters because SetKey ignores a press of a key that is
            // already held, so a key left down would give no new key-down edge on the next Press.
            Input.SetKey(key, true);
            Game.Run(1 / 60f);
            Input.SetKey(key, false);
        }

        private static void Scroll(float dy)
        {
            // In J91 a negative dy turns to the next page and a positive one turns back.
            Input.SetScroll(new Vector2(0, dy));
            Game.Run(1 / 60f);
        }

        /// <summary>
        /// Gives count + 1 items with the stone first. For example, StoneAnd(10) fills all 11 slots
        /// that one stone gives, indexes 0 to 10.
        /// </summary>
        private static Item[] StoneAnd(int count) =>
            new[] { NewItem("CI-TouchStone") }.Concat(Enumerable.Range(1, count).Select(i => NewItem("Item" + i))).ToArray();

        private static string Section(string cfg, string name)
        {
            // Skips the header and its two brackets, then stops before the next line that starts
            // with "[". For "[a]\nx=1\n[b]", the header is at 0, so the rest starts at 3 and is
            // cut at 4, giving "\nx=1".
            string rest = cfg.Substring(cfg.IndexOf("[" + name + "]") + name.Length + 2);
            int next = rest.IndexOf("\n[");
            return next < 0 ? rest : rest.Substring(0, next);
        }

        /// <summary>Binds the custom items' settings to a new config beside an old settings file, then puts the started plug-in's settings back.</summary>
        private static string Migrate(string legacy, string cfg)
        {
            // A fresh folder for each call, so no old settings file or config left by another call
            // can be read.
            string dir = Path.Combine(Host.GameRoot, "legacy-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "com.skul.customitems.cfg"), legacy);
            string path = Path.Combine(dir, "test.cfg");
            // With null, no config exists yet, so Configure meets the old file as it would at a
            // first start. Passing an earlier result instead shows what happens when the config is
            // already there.
            if (cfg != null) File.WriteAllText(path, cfg);
            // Configure overwrites these static settings, which the started plug-in and the other
            // tests share. The finally block puts them back even when Configure throws.
            var kept = (CI.Enabled, CI.Diag, CI.NaturalDrop, Paging.PrevKey, Paging.NextKey, Paging.ByWheel);
            try
            {
                // The true argument is BepInEx's saveOnInit, so the config file is written as soon
                // as it is created and can be read back at once.
                CI.Configure(new ConfigFile(path, true), CI.Log, CI.Host);
                return File.ReadAllText(path);
            }
            finally
            {
                (CI.Enabled, CI.Diag, CI.NaturalDrop, Paging.PrevKey, Paging.NextKey, Paging.ByWheel) = kept;
            }
        }

        [Fact]
        public void J87_CustomItemsEnterTableAndPoolsHaveTextsAndAreSetUpWhenDropped()
        {
            // No player is needed, because the test only reads the table, the pools and the
            // dropped items.
            Service service = NewService(null);
            GearResource resource = GearResource.instance;
            string[] names = resource.items.Select(r => r.name).ToArray();
            Assert.Subset(names.ToHashSet(), new[] { "CI-TouchStone", "CI-SlimeChest", "CI-InvisibleKnifeR" }.ToHashSet());
            Assert.NotNull(resource.GetGearThumbnail("CI-SlimeChest"));
            // The pools are indexed by rarity. The Legendary pool must hold just the two custom
            // items, and the Rare pool the obtainable template knife followed by its custom copy.
            ItemReference[][] pools = Get<GearArray<ItemReference>>(service.gearManager, "_items").Array;
            Assert.Equal(new[] { "CI-TouchStone", "CI-SlimeChest" }, pools[(int)Rarity.Legendary].Select(r => r.name));
            Assert.Equal(new[] { "InvisibleKnife", "CI-InvisibleKnifeR" }, pools[(int)Rarity.Rare].Select(r => r.name));
            Assert.Equal("史莱姆的宝箱", Localization.GetLocalizedString("item/CI-SlimeChest/name"));
            Assert.StartsWith("额外获得 2 个道具栏位", Localization.GetLocalizedString("item/CI-TouchStone/desc"));

            // Each item is loaded from its table path and dropped, so the checks below see it as
            // it is set up at drop time.
            Item stone = Drop("CI-TouchStone"), chest = Drop("CI-SlimeChest"), knife = Drop("CI-InvisibleKnifeR");
            Assert.Equal("髓印", stone.displayName);
            Assert.Equal(Rarity.Legendary, stone.rarity);
            Assert.NotEqual(Key.None, stone.keyword1);
            Assert.NotEqual(stone.keyword1, stone.keyword2);
            Assert.Empty(stone.stat.values);
            // The template's one attached ability is gone from the stone, which also has no stats,
            // while the knife keeps its one.
            Assert.Empty(Get<AbilityAttacher.Subcomponents>(stone, "_abilityAttacher").components);
            Assert.Equal((Key.Treasure, Key.Treasure), (chest.keyword1, chest.keyword2));
            Assert.Single(Get<AbilityAttacher.Subcomponents>(knife, "_abilityAttacher").components);

            Assert.Equal((Rarity.Rare, Key.Critical, Key.Extract), (knife.rarity, knife.keyword1, knife.keyword2));
            Stat.Value crit = Assert.Single(knife.stat.values);
            Assert.Equal((Stat.Kind.CriticalChance.index, 0.10), (crit.kindIndex, crit.value));
            var stab = (AdditionalHit)knife.GetComponentInChildren<AbilityComponent>().ability;
            // The template's hit was set to Magic in Resource, so Physical here shows the custom
            // copy changed it. The hue is checked both on the effect and in the text file in the
            // config folder.
            Assert.Equal(Damage.Attribute.Physical, Get<HitInfo>(stab, "_additionalHit").attribute);
            Assert.Equal(140, Get<FX.EffectInfo>(knife.GetComponentInChildren<SpawnEffect>(), "_info").hue);
            Assert.Contains("hue=140", File.ReadAllText(Path.Combine(Paths.ConfigPath, "SkulCustomItems.effecthue.txt")));
        }

        [Fact]
        public void J88_EachTouchStoneAddsTwoSlotsAndTheSaveKeepsThem()
        {
            // One stone gives 9 + 2 = 11 slots, and filling slots 1 to 10 adds no more.
            Character player = NewHolder(NewItem("CI-TouchStone"));
            ItemInventory inv = Items(player);
            Assert.Equal(11, inv.items.Count);
            for (int i = 1; i < 11; i++) inv.EquipAt(NewItem("Item" + i, Key.Arson, Key.Duel), i);
            Assert.Equal(11, inv.items.Count);

            // After ResetAll the save list has 24 entries, so slot 10, beyond the base nine, has
            // room to be saved.
            SaveData.instance.ResetAll();
            Assert.Equal(24, SaveData.instance.items.length);
            player.playerComponents.inventory.Save();
            Assert.Equal("Item10", SaveData.instance.items[10]);
            Assert.Equal(11, inv.items.Count);

            // Clearing the keyword on the live item and loading again proves that item 10 was
            // rebuilt from the save rather than left as it was.
            inv.items[10].keyword1 = Key.None;
            player.playerComponents.inventory.LoadFromSave();
            Assert.Equal(Key.Arson, inv.items[10].keyword1);
            Assert.Equal(11, inv.items.Count);
        }

        [Fact]
        public void J89_SlimeChestCountsChestsMakesCopyChestsAt10_30_50AndKeepsProgressInTheSave()
        {
            // The sword with seven stacks sits in slot 1 beside the chest, and every copy chest
            // must drop a sword with the same keywords and stack.
            Item sword = NewItem("BasicCarleonSword", Key.Arson, Key.Duel);
            sword.gameObject.AddComponent<StackableStatBonusComponent>().stack = 7;
            Character player = NewHolder(NewItem("CI-SlimeChest", Key.Treasure, Key.Treasure), sword);
            NewTreasure(player, new AdditionalHit());
            NewHud();
            PersistentData data = new GameObject("Platform").AddComponent<PlatformManager>().platform.data;
            Map map = new GameObject("Map").AddComponent<Map>();
            LevelManager level = Singleton<Service>.Instance.levelManager;

            SaveData.instance.ResetAll();
            Game.Run(0.3f);
            Assert.Equal("0/50", HudText());
            // Three chests are saved. The fourth opening is then undone by LoadFromSave, so the
            // HUD goes back from 4/50 to 3/50.
            for (int i = 0; i < 3; i++) NewChest(map).InteractWithByPressing(player);
            level.Save();
            Assert.Equal(3, data.GetInt("Save/CI_SlimeChest_Total50", -1));
            NewChest(map).InteractWithByPressing(player);
            Assert.Equal("4/50", HudText());
            level.LoadFromSave();
            Game.Run(0.3f);
            Assert.Equal("3/50", HudText());

            var copyChestsAt = new System.Collections.Generic.List<int>();
            // The load left the count at 3, so the nth opening in this loop brings it to n. The
            // expected 10, 30 and 50 hold only if opening a copy chest adds nothing to the count;
            // otherwise the later copies would come earlier.
            for (int n = 4; n <= 50; n++)
            {
                NewChest(map).InteractWithByPressing(player);
                TreasureChest copy = CopyChest(map);
                if (copy == null) continue;
                copyChestsAt.Add(n);
                // Items present before the copy is opened are left out, so exactly one new item
                // must drop from it.
                Item[] before = Object.FindObjectsOfType<Item>();
                copy.InteractWithByPressing(player);
                Game.Run(1f);
                Item dropped = Assert.Single(Object.FindObjectsOfType<Item>().Except(before));
                Assert.Equal(("BasicCarleonSword", Key.Arson, Key.Duel, 7f), (dropped.name, dropped.keyword1, dropped.keyword2, dropped.GetComponentInChildren<IStackable>().stack));
            }
            Assert.Equal(new[] { 10, 30, 50 }, copyChestsAt);
            Assert.Equal("50/50", HudText());
            // Tiers50 must count the three copy chests made. After ResetAll, Total50 is back to 0
            // and the HUD shows 0/50 again.
            level.Save();
            Assert.Equal(3, data.GetInt("Save/CI_SlimeChest_Tiers50", -1));

            SaveData.instance.ResetAll();
            Assert.Equal(0, data.GetInt("Save/CI_SlimeChest_Total50", -1));
            Game.Run(0.3f);
            Assert.Equal("0/50", HudText());
        }

        [Fact]
        public void J90_HoldingTheSlimeChestOneMoreMonsterPerMapCarriesAChest()
        {
            Character player = NewHolder(NewItem("CI-SlimeChest", Key.Treasure, Key.Treasure));
            var hasChest = new AdditionalHit();
            Treasure treasure = NewTreasure(player, hasChest);
            Map map = new GameObject("Map").AddComponent<Map>();
            map.waveContainer = new GameObject("Wave").AddComponent<EnemyWaveContainer>();
            map.waveContainer.transform.SetParent(map.transform, false);
            // Four monsters under the map's wave container, for the carriers to be chosen from.
            Character[] mobs = Enumerable.Range(0, 4).Select(i => Game.NewMonster("Mob" + i)).ToArray();
            foreach (Character mob in mobs) mob.transform.SetParent(map.waveContainer.transform, false);

            // The fixed seed makes both calls pick the same monster. After the first call the test
            // expects two carriers, which is the one extra per map that comes with holding the
            // slime chest.
            treasure.AttachReward(new System.Random(1));
            Game.Run(0.5f);
            Assert.Equal(2, mobs.Count(m => m.ability.Contains(hasChest)));
            // The same map again (the game picks the same monster): no further carrier.
            treasure.AttachReward(new System.Random(1));
            Game.Run(0.5f);
            Assert.Equal(2, mobs.Count(m => m.ability.Contains(hasChest)));
        }

        [Fact]
        public void J91_QEAndTheWheelTurnInventoryPagesOfNineAndTheReplacePopupPagesTheSame()
        {
            // Eleven items, the stone and Item1 to Item10, so the second page holds only indexes 9
            // and 10.
            Item[] held = StoneAnd(10);
            Character player = NewHolder(held);
            (GearElement[] cells, GearOption option) = NewPanel();
            // Cell i shows item page × 9 + i. After E the first two cells show items 9 and 10 and
            // the third is empty; Q turns back to page one.
            Press(KeyCode.E);
            Assert.Equal(new object[] { held[9], held[10], null }, cells.Take(3).Select(c => Shown(c, option)));
            Press(KeyCode.Q);
            Assert.Same(held[0], Shown(cells[0], option));
            Scroll(-1);
            Assert.Same(held[9], Shown(cells[0], option));
            Scroll(1);
            Assert.Same(held[0], Shown(cells[0], option));
            cells[0].transform.parent.gameObject.SetActive(false);

            var popup = new GameObject("ItemSelect");
            ItemSelect select = popup.AddComponent<ItemSelect>();
            Item picked = NewItem("Picked");
            Set(select, "_item", picked);
            select.focused = true;
            var navGo = new GameObject("Navigation");
            // The navigation object stays inactive until its slots are set and an EventSystem
            // exists, and is then switched on.
            navGo.SetActive(false);
            navGo.transform.SetParent(popup.transform, false);
            ItemSelectElement[] slots = Enumerable.Range(0, 9).Select(i => new GameObject("Slot" + i).AddComponent<ItemSelectElement>()).ToArray();
            foreach (ItemSelectElement slot in slots) slot.transform.SetParent(navGo.transform, false);
            Set(navGo.AddComponent<ItemSelectNavigation>(), "_items", slots);
            new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
            navGo.SetActive(true);
            Press(KeyCode.E);
            // The popup's second page has only two held items, 9 and 10, so its third slot is
            // hidden.
            Assert.False(slots[2].gameObject.activeSelf);
            // The flip only moves the popup's index to the page's first slot: nothing is swapped.
            Assert.Equal(9, navGo.GetComponent<ItemSelectNavigation>().selectedItemIndex);
            Assert.True(popup.activeSelf);
            Assert.Same(held[9], Items(player).items[9]);
            // Slot 1 of page two stands for index 9 + 1 = 10, so the picked item replaces held[10]
            // while held[9] stays, and choosing closes the popup.
            slots[1].onSelected();
            Assert.Same(picked, Items(player).items[10]);
            Assert.Same(held[9], Items(player).items[9]);
            Assert.False(popup.activeSelf);
        }

        [Fact]
        public void J92_TheOldSettingsFileIsTakenOverAtTheFirstStart()
        {
            // There is no Migrate call here, because the start log and the config file already
            // show the migration.
            Assert.Contains("[CI] 已从旧 cfg（com.skul.customitems.cfg）迁移自定义道具设置", Host.StartLog);
            // Only the custom items' section is searched, so a matching line from another section
            // cannot pass these checks.
            string ours = Section(File.ReadAllText(Host.ConfigPath), "自定义道具");
            Assert.Contains("PagePrevKey = Q,PageUp", ours);
            Assert.Contains("PageByWheel = true", ours);
            Assert.Contains("Diag = false", ours);
        }

        [Fact]
        public void Rule_SlotsFollowTheStonesHeldAndSurplusItemsFallOut()
        {
            // Of the three names only two count, since 9 + 2 × 2 = 13. Dropping the (Clone) copy
            // leaves 11 slots and pushes out the item in slot 12. Dropping the plain stone then
            // leaves 9, so the name ending in X never counted.
            ItemInventory inv = Items(NewHolder(NewItem("CI-TouchStone"), NewItem("CI-TouchStone(Clone)"), NewItem("CI-TouchStoneX")));
            Assert.Equal(13, inv.items.Count);
            Item last = NewItem("Last");
            inv.EquipAt(last, 12);
            inv.Drop(1);
            Assert.Equal(11, inv.items.Count);
            Assert.DoesNotContain(last, inv.items);
            inv.Drop(0);
            Assert.Equal(9, inv.items.Count);
        }

        [Fact]
        public void Rule_PagesStopAtBothEndsAndEndAtTheLastHeldItem()
        {
            // Nine items fill page one exactly, so E finds no second page and Q finds none before
            // the first, and cell 0 still shows held[0].
            Item[] held = StoneAnd(8);
            ItemInventory inv = Items(NewHolder(held));
            (GearElement[] cells, GearOption option) = NewPanel();
            Press(KeyCode.Q);
            Press(KeyCode.E);
            Assert.Same(held[0], Shown(cells[0], option));

            // With Far at index 10 there is a second page but no third. The second E press stays
            // on page two, where cell 0 (index 9) is empty and cell 1 shows Far.
            Item far = NewItem("Far");
            inv.EquipAt(far, 10);
            Press(KeyCode.E);
            Press(KeyCode.E);
            Assert.Equal(new object[] { null, far }, cells.Take(2).Select(c => Shown(c, option)));
        }

        [Fact]
        public void Rule_OldValuesThatFailToParseOrAreEmptyAreSkippedAndTheOldFileIsReadOnce()
        {
            // Enable = 0 and the empty PageNextKey are not taken, so Enable keeps true and
            // PageNextKey keeps E, while the readable NaturalDrop and PagePrevKey values carry
            // over.
            string cfg = Migrate("[全局]\nEnable = 0\nNaturalDrop = False\n[道具栏]\nPageNextKey =\nPagePrevKey = A\n", null);
            Assert.Contains("Enable = true", cfg);
            Assert.Contains("NaturalDrop = false", cfg);
            Assert.Contains("PageNextKey = E", cfg);
            Assert.Contains("PagePrevKey = A", cfg);
            // Run again with the first result as an existing config, the old file's B is not taken
            // and A stays.
            Assert.Contains("PagePrevKey = A", Migrate("[道具栏]\nPagePrevKey = B\n", cfg));
        }
    }
}
