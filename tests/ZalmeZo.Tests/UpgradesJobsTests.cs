/*
 * Exercises the mod's changes to upgrades by building each one as the game holds it. Each is an
 * object with the upgrade's name, an UpgradeObject and one child per ability, added to the
 * player's upgrade list and attached. Helpers set up a run (service, level manager, chapter,
 * platform data) and maps with waves and a gate. Other helpers place monsters on a layer and
 * perform simple actions: hits, kills, healing orbs and key presses. Private fields are seeded and
 * read through AccessTools, so a test can set the game's values and then check how attaching
 * rewrote them. Every test starts from Game.Clear().
 */
using System.Collections.Generic;
using System.Linq;
using Characters;
using Characters.Abilities;
using Characters.Abilities.CharacterStat;
using Characters.Abilities.Triggers;
using Characters.Abilities.Upgrades;
using Characters.Gear.Upgrades;
using Characters.Operations;
using Characters.Operations.Attack;
using Characters.Operations.Health;
using Characters.Operations.Summon;
using Data;
using HarmonyLib;
using Level;
using Platforms;
using Services;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;
using Object = UnityEngine.Object;

namespace ZalmeZo.Tests
{
    [Collection("plugin")]
    public class UpgradesJobsTests
    {
        public UpgradesJobsTests() { Game.Clear(); }

        /// <summary>
        /// The player's layer is set in NewRun and the monsters' in Target. The bomb's contact
        /// filter covers both, and the ground mask uses GroundLayer.
        /// </summary>
        private const int PlayerLayer = 9, MonsterLayer = 10, GroundLayer = 8;

        /// <summary>
        /// Both helpers look the field up on the runtime type of o. A misspelt name gives a null
        /// field and a NullReferenceException.
        /// </summary>
        private static void Set(object o, string field, object value) => AccessTools.Field(o.GetType(), field).SetValue(o, value);

        private static object Get(object o, string field) => AccessTools.Field(o.GetType(), field).GetValue(o);

        private static double S(Character c, Stat.Kind kind) => c.stat.GetFinal(kind);

        private static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        /// <summary>
        /// The player's run: the service with its level manager (player, chapter) and the platform
        /// data; a new run is started, which clears the counts of the last one.
        /// </summary>
        private static LevelManager NewRun(Character player)
        {
            var go = new GameObject("Service");
            Service service = go.AddComponent<Service>();
            // The one LevelManager is both assigned to the service and returned, so tests drive
            // maps, saves and loads through it.
            LevelManager lm = service.levelManager = go.AddComponent<LevelManager>();
            lm.player = player;
            // Stage index 1 and an empty StageInfo give the chapter a current stage to read.
            lm.currentChapter = new Chapter { stageIndex = 1, currentStage = new StageInfo() };
            go.AddComponent<PlatformManager>();
            // The player goes on PlayerLayer so the bomb's filter includes it. J75 then checks
            // that the player is still not hurt.
            player.gameObject.layer = PlayerLayer;
            List<Characters.Gear.Items.Item> slots = player.playerComponents.inventory.item.items;
            while (slots.Count < 9) slots.Add(null);   // the save writes every item slot
            lm.ResetGame();
            return lm;
        }

        /// <summary>The upgrade object by its game name, one child per ability.</summary>
        private static GameObject Upgrade(string name, params Ability[] abilities)
        {
            var go = new GameObject(name);
            go.AddComponent<UpgradeObject>();
            // Each ability sits on a child named after its type, held by an AbilityComponent. For
            // example, a StatBonus is under a child called StatBonus.
            foreach (Ability a in abilities) Child(go, a.GetType().Name).AddComponent<AbilityComponent>().ability = a;
            return go;
        }

        /// <summary>Held and attached as the game does.</summary>
        private static UpgradeObject Wear(Character player, GameObject upgrade)
        {
            UpgradeObject u = upgrade.GetComponent<UpgradeObject>();
            // The upgrade joins the inventory list before Attach, so code run on attach that
            // searches the player's upgrades already finds it. J78 later removes it from this list
            // only, without detaching.
            player.playerComponents.inventory.upgrade.upgrades.Add(u);
            u.Attach(player);
            return u;
        }

        /// <summary>
        /// All values share one category. For example, Bonus(PercentPoint, (MovementSpeed, -0.35))
        /// is a single -0.35 percent-point movement speed value.
        /// </summary>
        private static StatBonus Bonus(Stat.Category category, params (Stat.Kind kind, double value)[] values) =>
            new StatBonus(new Stat.Values(values.Select(v => new Stat.Value(category, v.kind, v.value)).ToArray()));

        /// <summary>
        /// The hit is physical melee with the given motion, sent through the attacker's normal
        /// attack path. The return value is the health lost, so damage changes show directly: a 10
        /// hit with a 1.5 multiplier returns 15.
        /// </summary>
        private static double Hit(Character attacker, Character victim, Damage.MotionType motion = Damage.MotionType.Basic, double amount = 10)
        {
            double before = victim.health.currentHealth;
            var d = new Damage(attacker, amount, Damage.Attribute.Physical, Damage.AttackType.Melee, motion);
            attacker.TryAttackCharacter(Game.TargetOf(victim), ref d);
            return before - victim.health.currentHealth;
        }

        private static void Kill(Character player, int count)
        {
            for (int i = 0; i < count; i++)
            {
                // Each kill uses a new 1-health monster hit once and destroyed at once. Kill
                // triggers fire once per loop and no victim stays behind for later bombs.
                Character m = Game.NewMonster("Victim", health: 1);
                Hit(player, m);
                Object.DestroyImmediate(m.gameObject);
            }
        }

        /// <summary>One frame with the keys pressed, then one with them released.</summary>
        private static void Press(params KeyCode[] keys)
        {
            // A press spans two 1/60 s frames so both the key going down and coming up are seen.
            foreach (KeyCode k in keys) Input.SetKey(k, true);
            Game.Run(1f / 60f);
            foreach (KeyCode k in keys) Input.SetKey(k, false);
            Game.Run(1f / 60f);
        }

        /// <summary>
        /// The Last Present: a kill trigger runs a summon of the bomb runner. The bomb does 10 and
        /// sweeps a circle of radius 1 on the player and monster layers.
        /// </summary>
        private static UpgradeObject LastPresent(Character player)
        {
            var bomb = new GameObject("TheLastPresent_Bomb");
            // The template is placed at (100, 100), far from the targets at y 0, so only spawned
            // clones hit them.
            bomb.transform.position = new Vector3(100f, 100f, 0f);
            AttackDamage damage = bomb.AddComponent<AttackDamage>();
            // Base damage 10 is what the stack multiplier scales: 5 kills give 10 x (1 + 0.2 x 5)
            // = 20.
            damage.minAttackDamage = damage.maxAttackDamage = 10;
            GameObject ops = Child(bomb, "Operations");
            CircleCollider2D range = ops.AddComponent<CircleCollider2D>();
            range.radius = 1f;
            SweepAttack sweep = ops.AddComponent<SweepAttack>();
            // The sweep's collision detector is a private object. Its collider is swapped for the
            // radius-1 circle, and its filter for one that accepts only the player and monster
            // layers.
            object detector = Get(sweep, "_collisionDetector");
            Set(detector, "_collider", range);
            Set(detector, "_filter", new ContactFilter2D { layerMask = (1 << PlayerLayer) | (1 << MonsterLayer), useLayerMask = true });
            OperationRunner runner = bomb.AddComponent<OperationRunner>();
            // The runner reads its operations from the OperationInfos on the same child as the
            // sweep.
            Set(runner, "_operationInfos", ops.AddComponent<OperationInfos>());

            GameObject up = Upgrade("TheLastPresent");
            // This child carries the summon runner and an OnKilled trigger. OperationByTrigger
            // ties them so each kill runs the summon, which J75 shows is banked until Q.
            GameObject holder = Child(up, "OperationByTrigger");
            SummonOperationRunner summon = holder.AddComponent<SummonOperationRunner>();
            Set(summon, "_operationRunner", runner);
            OnKilledComponent onKill = holder.AddComponent<OnKilledComponent>();
            Set(onKill, "_trigger", new OnKilled());
            var byTrigger = new OperationByTrigger { operations = new CharacterOperation[] { summon } };
            Set(byTrigger, "_trigger", onKill);
            holder.AddComponent<AbilityComponent>().ability = byTrigger;
            return Wear(player, up);
        }

        private static Character Target(float x, double health = 1000)
        {
            // Each target is at y 0 and the given x on MonsterLayer. 1000 health lets several hits
            // be read as 1000 minus current health.
            Character m = Game.NewMonster(health: health);
            m.gameObject.layer = MonsterLayer;
            m.transform.position = new Vector3(x, 0f, 0f);
            return m;
        }

        private static OperationRunner[] Bombs() =>
            Object.FindObjectsOfType<OperationRunner>().Where(r => r.name.EndsWith("(Clone)")).ToArray();

        private static void Orb(Character player, int heal = 30)
        {
            // The orb's private heal amount is set, and then it is used on the player. With Big
            // Eater it adds maximum health instead of healing.
            Potion orb = new GameObject("Potion").AddComponent<Potion>();
            Set(orb, "_healAmount", heal);
            orb.InteractWith(player);
        }

        private static GameObject BigEater(Character player, params Ability[] abilities) => Wear(player, Upgrade("BigEater", abilities)).gameObject;

        [Fact]
        public void J75_LastPresentBanksAStackPerKillAndQReleasesOneBombWithTheStackMultiplier()
        {
            Character player = Game.NewPlayer();
            NewRun(player);
            LastPresent(player);
            Character monster = Target(1.2f);   // reached only by the bomb grown to 1.25
            Character near = Target(0.5f);

            // Five kills bank five stacks but spawn nothing until Q is pressed.
            Kill(player, 5);
            Assert.Empty(Bombs());
            Press(KeyCode.Q);
            OperationRunner bomb = Assert.Single(Bombs());
            Assert.Equal(20, bomb.GetComponent<AttackDamage>().minAttackDamage);   // 10 x (1 + 0.2 x 5)
            Game.Run(0.1f);   // the sweep detects after its Run returns: still one hit each
            Assert.Equal(20, 1000 - monster.health.currentHealth, 3);
            Assert.Equal(20, 1000 - near.health.currentHealth, 3);
            // The player's layer is in the bomb's filter, yet its health stays at 100.
            Assert.Equal(100, player.health.currentHealth);

            Press(KeyCode.Q);   // the stock is spent
            Assert.Single(Bombs());
        }

        [Fact]
        public void J76_BigEaterTurnsAHealingOrbIntoAStackOfMaxHealthAndSizeInsteadOfHealing()
        {
            Character player = Game.NewPlayer();
            NewRun(player);
            var glutton = new Glutton();
            // The shield values are seeded non-zero so the test can see Big Eater zero them on
            // attach. The -0.35 movement speed bonus is likewise cancelled, leaving speed at 1.0.
            Set(glutton, "_shieldRatio", 0.5f);
            Set(glutton, "_maxShieldAmount", 30f);
            BigEater(player, glutton, Bonus(Stat.Category.PercentPoint, (Stat.Kind.MovementSpeed, -0.35)));
            Assert.Equal(0f, Get(glutton, "_shieldRatio"));
            Assert.Equal(0f, Get(glutton, "_maxShieldAmount"));
            Assert.Equal(1.0, S(player, Stat.Kind.MovementSpeed), 6);

            // At 50 of 100 health, one 30-heal orb adds 10 maximum health and 0.05 size but heals
            // nothing: 110 maximum, still 50 current, damage unchanged.
            player.health.SetCurrentHealth(50);
            Orb(player);
            Assert.Equal(110, player.health.maximumHealth);
            Assert.Equal(50, player.health.currentHealth);
            Assert.Equal(1.05, S(player, Stat.Kind.CharacterSize), 6);
            Assert.Equal(1.0, S(player, Stat.Kind.AttackDamage), 6);
        }

        private static readonly string ChestAddress = "Assets/Level/Ch2_Chest.prefab";   // chapter RuinsShield

        /// <summary>A new map of the chapter, the only one: its waves, and its exit gate at x 10.</summary>
        private static Map NewMap(LevelManager lm)
        {
            // Older maps are destroyed first so exactly one Map exists when the next clear is
            // handled.
            foreach (Map old in Object.FindObjectsOfType<Map>()) Object.DestroyImmediate(old.gameObject);
            var go = new GameObject("Map");
            Map map = go.AddComponent<Map>();
            map.waveContainer = Child(go, "Waves").AddComponent<EnemyWaveContainer>();
            GameObject gate = Child(go, "Gate");
            gate.AddComponent<Gate>();
            // The gate is at x 10. HeadsOrTails puts the ground on the player's side at x 7.4,
            // where the chest is expected.
            gate.transform.position = new Vector3(10f, 0f, 0f);
            Set(map, "_gate1", gate.GetComponent<Gate>());
            lm.currentChapter.map = map;
            return map;
        }

        /// <summary>The ground on the player's side of the gate, the chest prefab, the coin toss upgrade.</summary>
        private static void HeadsOrTails(Character player)
        {
            // Ground checks see only GroundLayer, where a circle of radius 2 sits.
            Layers.groundMask = 1 << GroundLayer;
            var ground = new GameObject("Ground") { layer = GroundLayer };
            ground.AddComponent<CircleCollider2D>().radius = 2f;
            ground.transform.position = new Vector3(7.4f, -2f, 0f);   // its top at (7.4, 0)
            var chest = new GameObject("Chest");
            // The chest prefab stays inactive and is registered under the chest address. A copy
            // given on heads turns up under the map.
            chest.SetActive(false);
            chest.AddComponent<BossChest>();
            Addressables.Register(ChestAddress, chest);
            Wear(player, Upgrade("HeadsOrTails", Bonus(Stat.Category.PercentPoint, (Stat.Kind.CriticalChance, 0.5))));
        }

        /// <summary>Clears a new map (its waves leave Remain); returns the chest it gave, or null.</summary>
        private static BossChest ClearMap(LevelManager lm)
        {
            Map map = NewMap(lm);
            // One frame lets the map start. Then the waves are marked Cleared and a second frame
            // lets the clear be handled.
            Game.Run(1f / 60f);
            map.waveContainer.state = EnemyWaveContainer.State.Cleared;
            Game.Run(1f / 60f);
            // GetComponentInChildren skips inactive objects, so only an active chest is returned.
            return map.GetComponentInChildren<BossChest>();
        }

        [Fact]
        public void J77_HeadsOrTailsGivesAClearedMapAChestByTheExitOrTakesATenthOfHealth()
        {
            Character player = Game.NewPlayer();
            LevelManager lm = NewRun(player);
            HeadsOrTails(player);
            Assert.Equal(1.0, S(player, Stat.Kind.CriticalChance), 6);

            bool heads = false, tails = false;
            // Seeds 1 to 39 are tried, and the loop stops once both outcomes have been seen. The
            // seed decides that map's toss, as the last test shows.
            for (int seed = 1; seed < 40 && !(heads && tails); seed++)
            {
                GameData.Save.instance.randomSeed = seed;
                player.health.SetCurrentHealth(100);
                BossChest chest = ClearMap(lm);
                if (chest != null)
                {
                    heads = true;
                    Assert.True(chest.activated);
                    // Heads puts the chest at the ground's top (7.4, 0) and costs no health. Tails
                    // gives no chest and takes a tenth: 100 becomes 90.
                    Assert.Equal(7.4f, chest.transform.position.x, 3);
                    Assert.Equal(0f, chest.transform.position.y, 3);
                    Assert.Equal(100, player.health.currentHealth);
                }
                else
                {
                    tails = true;
                    Assert.Equal(90, player.health.currentHealth, 6);
                }
            }
            Assert.True(heads && tails);
        }

        [Fact]
        public void J78_WeaklingSpeedsSkillsAndChargingSlowsBasicsAndSkillsHitHalfAgainHarderWhileHeld()
        {
            Character player = Game.NewPlayer();
            NewRun(player);
            Character monster = Game.NewMonster(health: 1000);
            UpgradeObject weakling = Wear(player, Upgrade("Weakling",
                Bonus(Stat.Category.PercentPoint, (Stat.Kind.SkillAttackSpeed, 0.5), (Stat.Kind.BasicAttackSpeed, -0.8))));
            Assert.Equal(2.5, S(player, Stat.Kind.SkillAttackSpeed), 6);
            Assert.Equal(0.2, S(player, Stat.Kind.BasicAttackSpeed), 6);
            // No bonus was given to cooldown or charging speed, so their 2.5 and 11 come from how
            // Weakling is changed.
            Assert.Equal(2.5, S(player, Stat.Kind.SkillCooldownSpeed), 6);
            Assert.Equal(11.0, S(player, Stat.Kind.ChargingSpeed), 6);

            // Waiting 1.1 s before each check gives the held-upgrade check time to run. A skill
            // hit is 10 x 1.5 = 15 while the upgrade is held and 10 after it leaves the list.
            Game.Run(1.1f);
            Assert.Equal(15, Hit(player, monster, Damage.MotionType.Skill), 6);
            Assert.Equal(10, Hit(player, monster, Damage.MotionType.Basic), 6);
            player.playerComponents.inventory.upgrade.upgrades.Remove(weakling);
            Game.Run(1.1f);
            Assert.Equal(10, Hit(player, monster, Damage.MotionType.Skill), 6);
        }

        [Fact]
        public void J79_ContractOfDeathHitsFor170PercentJudgesIn2SecondsAndCosts5Health()
        {
            Character player = Game.NewPlayer();
            Character monster = Game.NewMonster(health: 1000);
            var damage = new ModifyDamage();
            // The damage is seeded at 1.5 for basic melee. A 10 hit dealing 17 shows it raised to
            // 170 percent.
            Set(damage, "_damagePercent", 1.5f);
            var motions = new MotionTypeBoolArray();
            motions[Damage.MotionType.Basic] = true;
            var attacks = new AttackTypeBoolArray();
            attacks[Damage.AttackType.Melee] = true;
            Set(damage, "_attackTypes", motions);
            Set(damage, "_damageTypes", attacks);
            var mission = new DamageMission();
            // The mission is seeded at 3 s. After the first hit its instance shows 2 s remaining.
            Set(mission, "_duration", 3f);
            GameObject up = Upgrade("ContractOfDeath", mission);
            Child(up, "ModifyDamage").AddComponent<ModifyDamageComponent>().ability = damage;
            LoseHealth penalty = Child(up, "LoseHealth").AddComponent<LoseHealth>();
            // The health loss is seeded at 2, yet running it takes 100 down to 95.
            Set(penalty, "_amount", new CustomFloat(2f));
            Wear(player, up);

            Assert.Equal(17, Hit(player, monster), 4);
            Assert.Equal(2f, player.ability.GetInstance(mission).remainTime);
            penalty.Run(player);
            Assert.Equal(95, player.health.currentHealth);
        }

        [Fact]
        public void J80_ReadyToDieDoublesForOneStackOnly()
        {
            Character player = Game.NewPlayer();
            var taken = new StackableStatBonus();
            // Both abilities are seeded with 3 stacks. One stack brings taking damage to 2.0, and
            // the damage stack is rewritten to 1.0 per stack with a maximum of 1.
            Set(taken, "_statPerStack", new Stat.Values(new Stat.Value(Stat.Category.Percent, Stat.Kind.TakingDamage, 1.3)));
            Set(taken, "_maxStack", 3);
            var dealt = new ModifyDamageStackable();
            Set(dealt, "_damagePercentByStack", 0.3f);
            Set(dealt, "_maxStack", 3);
            Wear(player, Upgrade("ReadyToDie", taken, dealt));

            Assert.Equal(2.0, S(player, Stat.Kind.TakingDamage), 6);
            player.ability.Add(taken);   // hit again within the time: no second stack
            Assert.Equal(2.0, S(player, Stat.Kind.TakingDamage), 6);
            Assert.Equal(1f, Get(dealt, "_damagePercentByStack"));
            Assert.Equal(1, Get(dealt, "_maxStack"));
        }

        [Fact]
        public void J81_MadmansScreamAddsTripleMovementSpeedToItsSpeeds()
        {
            Character player = Game.NewPlayer();
            // Only the attack and cooldown speeds get bonuses: +1, +1 and -0.8. Movement speed
            // still ends at 3.0.
            Wear(player, Upgrade("MadmansScream", Bonus(Stat.Category.PercentPoint,
                (Stat.Kind.BasicAttackSpeed, 1.0), (Stat.Kind.SkillAttackSpeed, 1.0), (Stat.Kind.SkillCooldownSpeed, -0.8))));
            Assert.Equal(3.0, S(player, Stat.Kind.MovementSpeed), 6);
            Assert.Equal(2.0, S(player, Stat.Kind.BasicAttackSpeed), 6);
            Assert.Equal(2.0, S(player, Stat.Kind.SkillAttackSpeed), 6);
            Assert.Equal(0.2, S(player, Stat.Kind.SkillCooldownSpeed), 6);
        }

        [Fact]
        public void J82_TimeLimitedLifeDashesFreeAndEachNewMapTakesATenthOfCurrentHealth()
        {
            Character player = Game.NewPlayer();
            LevelManager lm = NewRun(player);
            NewMap(lm);
            var life = new MightGuy();
            // The upgrade is seeded with 5 free dashes and a health loss of 2. After the first
            // map, the dash instance shows 999999 free dashes, the loss amount is 0 and there are
            // no icon stacks.
            Set(life, "_freeDashCountDefault", 5);
            Set(life, "_loseHealthAmount", 2);
            Wear(player, Upgrade("TimeLimitedLife", life));

            Game.Run(1.1f);   // the chapter's first map costs nothing
            MightGuy.Instance dash = player.ability.GetInstance<MightGuy.Instance>();
            Assert.Equal(999999, Get(dash, "_remainFreeDash"));
            Assert.Equal(0, Get(life, "_loseHealthAmount"));
            Assert.Equal(0, dash.iconStacks);
            Assert.Equal(100, player.health.currentHealth);
            // Each later map takes a tenth of current health: 100, then 90, then 81.
            NewMap(lm);
            Game.Run(1.1f);
            Assert.Equal(90, player.health.currentHealth, 6);
            NewMap(lm);
            Game.Run(1.1f);
            Assert.Equal(81, player.health.currentHealth, 6);
        }

        private static StatBonusByKill ByKill(bool permanent, int max)
        {
            // Each stack adds 0.05 attack damage in percent points. The permanent flag decides
            // whether a kill's stacks are doubled, as J83 and the cap test check.
            var fear = new StatBonusByKill();
            Set(fear, "_permanenet", permanent);
            Set(fear, "_maxStack", max);
            Set(fear, "_statPerStack", new Stat.Values(new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.AttackDamage, 0.05)));
            return fear;
        }

        [Fact]
        public void J83_MelanophobiaKillAddsTwoStacks()
        {
            Character player = Game.NewPlayer();
            StatBonusByKill fear = ByKill(true, 10);
            Wear(player, Upgrade("Melanophobia", fear));
            // One kill with a permanent bonus gives 2 stacks, so attack damage is 1 + 2 x 0.05 =
            // 1.10.
            Kill(player, 1);
            Assert.Equal(2, ((StatBonusByKill.Instance)player.ability.GetInstance(fear)).stacks);
            Assert.Equal(1.10, S(player, Stat.Kind.AttackDamage), 6);
        }

        [Fact]
        public void BigEater_StacksTo20GiveHealthAndSize_FromThe21stDamageAndGuard_FoodCountsTwo_CapAt30()
        {
            Character player = Game.NewPlayer();
            NewRun(player);
            BigEater(player);
            // Each of twenty orbs adds 10 maximum health and 0.05 size: 100 + 200 = 300, size 2.0,
            // no damage.
            for (int i = 0; i < 20; i++) Orb(player);
            Assert.Equal(300, player.health.maximumHealth);
            Assert.Equal(2.0, S(player, Stat.Kind.CharacterSize), 6);
            Assert.Equal(1.0, S(player, Stat.Kind.AttackDamage), 6);

            // The 21st orb adds no health or size but raises attack damage by 0.02 and lowers
            // taken damage by 0.02.
            Orb(player);
            Assert.Equal(300, player.health.maximumHealth);
            Assert.Equal(2.0, S(player, Stat.Kind.CharacterSize), 6);
            Assert.Equal(1.02, S(player, Stat.Kind.AttackDamage), 6);
            Assert.Equal(0.98, S(player, Stat.Kind.TakingDamage), 6);
            // Food counts as two stacks: 1.02 + 2 x 0.02 = 1.06.
            new GameObject("Food").AddComponent<AbilityBuff>().Loot(player);
            Assert.Equal(1.06, S(player, Stat.Kind.AttackDamage), 6);

            // Ten more orbs would make 33 stacks. The cap of 30 leaves 10 over twenty: attack
            // damage 1.2, taken damage 0.8.
            for (int i = 0; i < 10; i++) Orb(player);
            Assert.Equal(1.2, S(player, Stat.Kind.AttackDamage), 6);
            Assert.Equal(0.8, S(player, Stat.Kind.TakingDamage), 6);
        }

        [Fact]
        public void StackCaps_LastPresentStopsAt200_MelanophobiaAtItsMaximum_OnlyPermanentOnesDouble()
        {
            Character player = Game.NewPlayer();
            NewRun(player);
            LastPresent(player);
            // One bonus is permanent with maximum 3 and the other is not, with maximum 10. Both go
            // straight on the ability list, not through an upgrade.
            StatBonusByKill fear = ByKill(true, 3), plain = ByKill(false, 10);
            player.ability.Add(fear);
            player.ability.Add(plain);
            // 201 kills push both bonuses past their maxima and Last Present past its cap of 200.
            Kill(player, 201);
            Assert.Equal(3, ((StatBonusByKill.Instance)player.ability.GetInstance(fear)).stacks);
            Assert.Equal(10, ((StatBonusByKill.Instance)player.ability.GetInstance(plain)).stacks);

            Character monster = Target(0.5f);
            // The kill bonuses are removed before Q, so the measured loss comes from the bomb
            // alone.
            player.ability.Remove(fear);
            player.ability.Remove(plain);
            Press(KeyCode.Q);
            Assert.Equal(410, 1000 - monster.health.currentHealth, 3);   // 10 x (1 + 0.2 x 200)
        }

        [Fact]
        public void Counts_SaveKeepsThem_LoadGoesBackToTheSave_QWithBigEaterNeedsShift_ANewRunClearsThem()
        {
            Character player = Game.NewPlayer();
            LevelManager lm = NewRun(player);
            BigEater(player);
            LastPresent(player);
            Character monster = Target(0.5f);
            // Before the save there are 3 orbs (130 maximum health) and 2 kills (2 stacks).
            for (int i = 0; i < 3; i++) Orb(player);
            Kill(player, 2);
            lm.Save();
            // After the save there is one more orb and 3 more kills, which loading must drop.
            Orb(player);
            Kill(player, 3);
            lm.LoadFromSave();
            // One 0.1 s frame lets the loaded counts be applied before the 130 is checked.
            Game.Run(0.1f);
            Assert.Equal(130, player.health.maximumHealth);

            Press(KeyCode.Q);   // with Big Eater, Q alone turns the size off
            Assert.Equal(1.0, S(player, Stat.Kind.CharacterSize), 6);
            Assert.Equal(0, 1000 - monster.health.currentHealth, 3);
            // Shift with Q releases the bomb, carrying only the 2 saved stacks.
            Press(KeyCode.LeftShift, KeyCode.Q);
            Assert.Equal(14, 1000 - monster.health.currentHealth, 3);   // 10 x (1 + 0.2 x 2)

            // ResetGame clears the counts and the kills after it. Loading then gives 100 maximum
            // health, and a second Shift+Q adds no damage, so the total stays 14.
            Kill(player, 4);
            lm.ResetGame();
            lm.LoadFromSave();
            Game.Run(0.1f);
            Assert.Equal(100, player.health.maximumHealth);
            Press(KeyCode.LeftShift, KeyCode.Q);
            Assert.Equal(14, 1000 - monster.health.currentHealth, 3);
        }

        [Fact]
        public void HeadsOrTails_TheRunSeedRepeatsEachMapsOutcome_AnotherSeedMayChangeIt()
        {
            Character player = Game.NewPlayer();
            LevelManager lm = NewRun(player);
            HeadsOrTails(player);
            // Toss clears one map for each of seeds 1000 to 1007 and records whether it gave a
            // chest. Two runs must give the same pattern, and the eight seeds must include both
            // outcomes.
            bool[] Toss()
            {
                var heads = new bool[8];
                for (int seed = 0; seed < heads.Length; seed++)
                {
                    GameData.Save.instance.randomSeed = 1000 + seed;
                    player.health.SetCurrentHealth(100);
                    heads[seed] = ClearMap(lm) != null;
                }
                return heads;
            }
            bool[] first = Toss();
            Assert.Equal(first, Toss());
            Assert.Contains(true, first);
            Assert.Contains(false, first);
        }
    }
}
