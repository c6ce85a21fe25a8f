/*
 * Tests of item behaviour on a live player: each test builds items the way their prefabs hold
 * them, equips them, checks the changed stats, fields, damage or status, and often drops them to
 * check everything is taken back. Private fields are read and written by reflection through
 * Harmony's Traverse, because the tests must plant and inspect state the game keeps private. Items
 * are matched by GameObject name, so the names passed to NewItem and NewPool are significant. The
 * class belongs to the "plugin" collection, so every test shares the one loaded plugin and runs
 * after the scene is cleared.
 */
using System.Collections.Generic;
using System.Linq;
using Characters;
using Characters.Abilities;
using Characters.Abilities.CharacterStat;
using Characters.Abilities.Items;
using Characters.Gear.Items;
using Characters.Gear.Synergy.Inscriptions;
using Characters.Movements;
using Characters.Operations;
using Characters.Operations.Attack;
using Characters.Operations.Summon;
using Characters.Projectiles;
using Data;
using GameResources;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ZalmeZo.Tests
{
    /// <summary>
    /// Sharing the "plugin" collection means the plugin starts once for all tests, and the tests
    /// run one at a time, since they share scene objects and global state such as gold.
    /// </summary>
    [Collection("plugin")]
    public class ItemsATests
    {
        /// <summary>
        /// Each test gets a new class instance, so this runs before every test and removes leftover
        /// root objects from earlier tests.
        /// </summary>
        public ItemsATests() { Game.Clear(); }

        /// <summary>
        /// Reads a field by name, private ones included; the result is boxed, which is why asserts
        /// compare it with typed literals such as 0f or 20f.
        /// </summary>
        private static object Get(object o, string field) => Traverse.Create(o).Field(field).GetValue();

        /// <summary>
        /// Writes a field by name, private or not; a value of the wrong type for the field would
        /// fail at run time, not at compile time.
        /// </summary>
        private static void Set(object o, string field, object value) => Traverse.Create(o).Field(field).SetValue(value);

        /// <summary>An item as its prefab holds it: its abilities under a container, one attacher each.</summary>
        private static Item NewItem(string name)
        {
            // The root's name is what the gear rules match on, so callers pass the game's item
            // names.
            var go = new GameObject(name);
            Item item = go.AddComponent<Item>();
            var container = new GameObject(name + "Container");
            container.transform.SetParent(go.transform, false);
            // Subcomponents is filled by reflection: _container points at the child that Part
            // later places ability components under.
            var attachers = new AbilityAttacher.Subcomponents();
            Set(attachers, "_container", container);
            Set(item, "_abilityAttacher", attachers);
            return item;
        }

        /// <summary>A component in the item's container; an ability component gets its attacher.</summary>
        private static T Part<T>(Item item, Ability ability = null) where T : MonoBehaviour
        {
            // Part depends on NewItem having set _abilityAttacher and its _container; calling it
            // on an item built another way would fail on the cast below.
            object attachers = Get(item, "_abilityAttacher");
            var go = new GameObject(typeof(T).Name);
            go.transform.SetParent(((GameObject)Get(attachers, "_container")).transform, false);
            T part = go.AddComponent<T>();
            // A component that is itself an attacher, such as VictorBeaconAttacher, is registered
            // as is; any other type gets no attacher unless it is an AbilityComponent.
            AbilityAttacher attacher = part as AbilityAttacher;
            // An ability component gets its ability and a sibling AbilityAttacher that points back
            // at it, matching the one-attacher-per-ability layout.
            if (part is AbilityComponent component)
            {
                component.ability = ability;
                attacher = go.AddComponent<AbilityAttacher>();
                Set(attacher, "_abilityComponent", component);
            }
            if (attacher != null)
                Set(attachers, "_components", ((AbilityAttacher[])Get(attachers, "_components")).Append(attacher).ToArray());
            return part;
        }

        /// <summary>
        /// Fills the first empty slot; with no null slot, the index equals the count, so the item
        /// goes after the last one.
        /// </summary>
        private static Item Equip(Character player, Item item)
        {
            var inventory = player.playerComponents.inventory.item;
            // IndexOf(null) returns -1 when every slot is filled, which selects the append branch.
            int free = inventory.items.IndexOf(null);
            inventory.EquipAt(item, free < 0 ? inventory.items.Count : free);
            return item;
        }

        /// <summary>
        /// Drops the slot first and then calls OnDropped, as the game's drop path would; both steps
        /// are needed for the take-back the tests check.
        /// </summary>
        private static void Drop(Character player, Item item)
        {
            var inventory = player.playerComponents.inventory.item;
            // The item must be in the inventory; otherwise IndexOf gives -1 and that index is
            // passed to Drop.
            inventory.Drop(inventory.items.IndexOf(item));
            item.OnDropped();
        }

        /// <summary>
        /// Deals one physical melee hit of base damage 10 and returns the health the victim lost,
        /// so a plain hit reads 10 and a 10% bonus reads 11.
        /// </summary>
        private static double Hit(Character player, Character victim, string key = "", Damage.MotionType motion = Damage.MotionType.Basic)
        {
            double before = victim.health.currentHealth;
            // The key defaults to empty; passing "SpiritAttack" lets tests mark a hit as a
            // spirit's.
            var damage = new Damage(player, 10, Damage.Attribute.Physical, Damage.AttackType.Melee, motion, key);
            player.TryAttackCharacter(Game.TargetOf(victim), ref damage);
            // The loss is measured on current health, so the victim needs enough maximum health
            // that the hit is not capped at zero.
            return before - victim.health.currentHealth;
        }

        /// <summary>A pooled prefab whose child sweeps with the given damage multiplier.</summary>
        private static PoolObject NewPool(string name, float damageMultiplier)
        {
            // The pool root's name is what the spawn hooks match; the sweep child holds the
            // multiplier the tests expect to be changed on spawn.
            var go = new GameObject(name);
            var sweep = new GameObject("Sweep");
            sweep.transform.SetParent(go.transform, false);
            sweep.AddComponent<SweepAttack>().hitInfo.damageMultiplier = damageMultiplier;
            return go.AddComponent<PoolObject>();
        }

        /// <summary>A sweep under the root that hits every character within the radius.</summary>
        private static SweepAttack NewSweep(GameObject root, float radius)
        {
            var go = new GameObject("Sweep");
            go.transform.SetParent(root.transform, false);
            // The sweep only hits what overlaps this circle, so a target 50 units away is outside
            // a radius of 5.
            go.AddComponent<CircleCollider2D>().radius = radius;
            SweepAttack sweep = go.AddComponent<SweepAttack>();
            object detector = Get(sweep, "_collisionDetector");
            Set(detector, "_collider", go.GetComponent<CircleCollider2D>());
            // A layer mask of -1 sets every bit, so no layer is filtered out of the overlap.
            Set(detector, "_filter", new ContactFilter2D { layerMask = -1 });
            return sweep;
        }

        private static double Final(Character c, Stat.Kind kind) => c.stat.GetFinal(kind);

        /// <summary>
        /// Wraps one percent-point value as a stat set, so tests can attach raw bonuses to a
        /// player.
        /// </summary>
        private static Stat.Values Pp(Stat.Kind kind, double value) => new Stat.Values(new Stat.Value(Stat.Category.PercentPoint, kind, value));

        /// <summary>
        /// Applies burn with a null attacker, so no player item takes part in the status.
        /// </summary>
        private static void Burn(Character c) => c.status.Apply(null, new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Burn));

        [Fact]
        public void J07_GearRulesApplyBuffsKeywordsFieldsAndGoldOnEquipAndTakeThemBackOnDrop()
        {
            Character player = Game.NewPlayer();
            Item sword = NewItem("gunpowdersword");
            // The key is cast from a number and compared with another cast number below; the test
            // checks only that equipping swaps one for the other.
            sword.keyword1 = (Inscription.Key)0x16;
            Item doll = NewItem("voodoodoll");
            doll.keyword1 = Inscription.Key.MagicTool;
            Item prism = NewItem("MultidimensionalPrism");
            var trigger = new OperationByTrigger();
            Set(trigger, "_cooldownTime", 10f);
            Part<AbilityComponent>(prism, trigger);
            // Gold's multiplier is global and persists across tests, so the test compares against
            // the value it captured here, not against an absolute.
            double gold = GameData.Currency.gold.multiplier.total;

            Equip(player, sword);
            Equip(player, doll);
            Equip(player, prism);
            // One tenth above the baseline of 1.0, which the post-drop assert shows is the value
            // with no gear.
            Assert.Equal(1.1, Final(player, Stat.Kind.CriticalChance), 6);
            Assert.Equal((Inscription.Key)0x13, sword.keyword1);
            Assert.Equal(Inscription.Key.Treasure, doll.keyword1);
            // The prism's trigger cooldown starts at 10 and is expected at 0 once equipped.
            Assert.Equal(0f, Get(trigger, "_cooldownTime"));
            Assert.Equal(gold + 0.3, GameData.Currency.gold.multiplier.total, 6);

            Drop(player, sword);
            Drop(player, doll);
            // After both drops, chance and gold return to their captured baselines; the prism
            // remains equipped and, by this assert, holds no crit chance.
            Assert.Equal(1.0, Final(player, Stat.Kind.CriticalChance), 6);
            Assert.Equal(gold, GameData.Currency.gold.multiplier.total, 6);
        }

        [Fact]
        public void J08_BibleCooldown20DamageX2AndItsHitSlowsTheTarget()
        {
            Character player = Game.NewPlayer();
            Character monster = Game.NewMonster();
            Item bible = NewItem("ArchbishopsBible");
            var trigger = new OperationByTrigger();
            Set(trigger, "_cooldownTime", 30f);
            Part<AbilityComponent>(bible, trigger);
            var prefab = new GameObject("Worship");
            prefab.AddComponent<PoolObject>();
            AttackDamage damage = prefab.AddComponent<AttackDamage>();
            damage.minAttackDamage = 8;
            damage.maxAttackDamage = 12;
            // The slow is a child of the prefab, so every clone spawned from it carries its own
            // AttachAbility.
            new GameObject("Slow").AddComponent<AttachAbility>().transform.SetParent(prefab.transform, false);
            SummonOperationRunner summon = Part<SummonOperationRunner>(bible);
            // The runner is on the prefab itself, so the summon has something to clone.
            Set(summon, "_operationRunner", prefab.AddComponent<OperationRunner>());

            Equip(player, bible);
            // 30 goes to 20, and the prefab's damage range 8–12 doubles to 16–24.
            Assert.Equal(20f, Get(trigger, "_cooldownTime"));
            Assert.Equal(16, damage.minAttackDamage);
            Assert.Equal(24, damage.maxAttackDamage);

            summon.Run(player);   // the game's runner spawns the judgement
            // The prefab also has an OperationRunner, so the name filter picks only the spawned
            // clone; Single fails if there are none or more than one.
            OperationRunner judgement = Object.FindObjectsOfType<OperationRunner>().Single(r => r.name.EndsWith("(Clone)"));
            judgement.GetComponentInChildren<AttachAbility>().Run(player, monster);
            // The hit should leave the monster's animation at 0.7 time scale, and 5.1 seconds
            // later back at 1.
            Assert.Equal(0.7f, monster.chronometer.animation.timeScale, 4);
            Game.Run(5.1f);
            Assert.Equal(1f, monster.chronometer.animation.timeScale);
        }

        [Fact]
        public void J09_BoneOfManaStormDamageTimesManaStormMult()
        {
            Character player = Game.NewPlayer();
            // Two stock values prove the storm's multiplier is scaled from whatever it held, not
            // set to a fixed value.
            foreach (float stock in new[] { 0.55f, 0.5f })
            {
                // a second bone (same container name) gets the multiplier too
                Item bone = NewItem("boneofmana");
                SweepAttack storm = new GameObject("Storm").AddComponent<SweepAttack>();
                storm.hitInfo.damageMultiplier = stock;
                BoneOfManaComponent component = Part<BoneOfManaComponent>(bone, new BoneOfMana());
                // The storm is planted as the component's tier-0 operation, the list the rule is
                // expected to scale.
                Set(Get(component, "_operation0"), "_components", new CharacterOperation[] { storm });

                Equip(player, bone);
                Assert.Equal(stock * (float)ManaProbe.StormMult.Value, storm.hitInfo.damageMultiplier, 4);
                // Dropping before the next round leaves one bone equipped at a time.
                Drop(player, bone);
            }

            // tier fields private in a base class of the component: tier 2's storm is found
            Item derivedBone = NewItem("boneofmana");
            SweepAttack tierTwoStorm = new GameObject("Storm").AddComponent<SweepAttack>();
            tierTwoStorm.hitInfo.damageMultiplier = 0.88f;
            // _operation2 is found by the reflection helper on the derived type even though the
            // field is declared in the base class.
            Set(Get(Part<DerivedBoneOfManaComponent>(derivedBone, new BoneOfMana()), "_operation2"), "_components", new CharacterOperation[] { tierTwoStorm });
            Equip(player, derivedBone);
            Assert.Equal(0.88f * (float)ManaProbe.StormMult.Value, tierTwoStorm.hitInfo.damageMultiplier, 4);
        }

        /// <summary>
        /// Empty subclass, only to check that the rule also reaches subclasses of the component.
        /// </summary>
        private class DerivedBoneOfManaComponent : BoneOfManaComponent { }

        [Fact]
        public void J10_VeiledMaskTurnsCritChanceOver100PercentIntoCritDamage()
        {
            Character player = Game.NewPlayer();
            // With a baseline of 1.0, this 0.3 takes crit chance to 1.3 before the mask.
            player.stat.AttachValues(Pp(Stat.Kind.CriticalChance, 0.3));
            Item mask = NewItem("VeiledMask");
            mask.stat.values = new[]
            {
                new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.CriticalChance, -0.2),
                new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.CriticalDamage, 0.7),
            };

            Equip(player, mask);
            // The test expects chance to stay at 1.3 and crit damage to reach 1.3 while the mask
            // is held.
            Assert.Equal(1.3, Final(player, Stat.Kind.CriticalChance), 6);
            Assert.Equal(1.3, Final(player, Stat.Kind.CriticalDamage), 6);
            player.stat.AttachValues(Pp(Stat.Kind.CriticalChance, 0.2));
            // The extra 0.2 chance shows up as crit damage 1.3 + 0.2 = 1.5 only after frames have
            // run, so the conversion is refreshed over time rather than at attach.
            Game.Run(1.1f);
            Assert.Equal(1.5, Final(player, Stat.Kind.CriticalDamage), 6);

            Drop(player, mask);
            // With the mask gone, crit damage falls back to the 1.0 baseline.
            Assert.Equal(1.0, Final(player, Stat.Kind.CriticalDamage), 6);
        }

        [Fact]
        public void J11_PridePillarAfter3AttacksBigPillarBurnsSmallPillarBurnsAtItsChance()
        {
            Character player = Game.NewPlayer();
            Character monster = Game.NewMonster();
            Character far = Game.NewMonster("Far");
            // Placed far outside the pillar sweep's radius of 5, as the control for the first burn
            // check.
            far.transform.position = new Vector3(50, 0, 0);
            Item pride = NewItem("UnbreakablePride");
            var burning = new VictorBeaconBurning();
            Set(burning, "_maxStack", 5);
            var beacon = new VictorBeacon();
            Set(beacon, "_burning", burning);
            Set(Part<VictorBeaconAttacher>(pride), "_ability", beacon);

            Equip(player, pride);
            // The beacon's burning stack cap is expected to drop from 5 to 3 on equip.
            Assert.Equal(3, Get(burning, "_maxStack"));
            Game.Run(1.1f);
            // The sweep's root name marks it as the pride pillar, so its hits are what should
            // burn.
            NewSweep(new GameObject("UnbreakablePridePillar"), 5f).Run(player);
            StandIn.Step();
            Assert.True(monster.status.IsApplying(CharacterStatus.Kind.Burn));
            Assert.False(far.status.IsApplying(CharacterStatus.Kind.Burn));

            // The chance is shared config, so its value is saved here and restored in finally even
            // if an assert fails.
            int chance = PrideMod.SmallBurnChance.Value;
            try
            {
                // The beacon is initialised with the player before its Attack is called directly.
                beacon.Initialize(player);
                // A chance of 0 should never burn and 100 should always burn, making both outcomes
                // certain.
                PrideMod.SmallBurnChance.Value = 0;
                beacon.Attack(far);
                Assert.False(far.status.IsApplying(CharacterStatus.Kind.Burn));
                PrideMod.SmallBurnChance.Value = 100;
                beacon.Attack(far);
                Assert.True(far.status.IsApplying(CharacterStatus.Kind.Burn));
            }
            finally { PrideMod.SmallBurnChance.Value = chance; }
        }

        [Fact]
        public void J12_RavenFeatherEveryThirdVortexIsBiggerAndStronger()
        {
            Character player = Game.NewPlayer();
            Equip(player, NewItem("RavenLordsFeather"));
            PoolObject pool = NewPool("RavenLordsFeatherVortex", 1.5f);

            // Three spawns from one pool; exactly one, the one for every third spawn, should come
            // out enlarged.
            List<PoolObject> vortices = Enumerable.Range(0, 3).Select(_ => pool.Spawn(true)).ToList();
            PoolObject big = Assert.Single(vortices, v => v.transform.lossyScale.x > 1f);
            Assert.Equal(new Vector3(2f, 2f, 1f), big.transform.lossyScale);
            // The enlarged vortex has doubled scale and a doubled multiplier: 1.5 × 2 = 3; the
            // others keep 1.5.
            Assert.Equal(3f, big.GetComponentInChildren<SweepAttack>().hitInfo.damageMultiplier, 4);
            Assert.All(vortices.Where(v => v != big), v => Assert.Equal(1.5f, v.GetComponentInChildren<SweepAttack>().hitInfo.damageMultiplier, 4));
        }

        [Fact]
        public void J13_ChestOfFlamesAdds10PercentAgainstBurningTargets()
        {
            Character player = Game.NewPlayer();
            Character burning = Game.NewMonster();
            Character cold = Game.NewMonster("Cold");
            Burn(burning);
            Equip(player, NewItem("ChestOfFlames"));
            // 10 base damage plus 10% against a burning target gives 11; the target that is not
            // burning takes the plain 10.
            Assert.Equal(11, Hit(player, burning), 6);
            Assert.Equal(10, Hit(player, cold), 6);
        }

        [Fact]
        public void J14_CursedEmbersSpreadStrongerPerArsonAndSkillHitsMayBurn()
        {
            Character player = Game.NewPlayer();
            // A million health keeps the monster alive through up to 300 hits.
            Character monster = Game.NewMonster(health: 1e6);
            Item embers = NewItem("CursedLiveEmbers");
            embers.keyword1 = Inscription.Key.Arson;
            var spreading = new OperationByTrigger();
            Set(spreading, "_cooldownTime", 3f);
            Part<AbilityComponent>(embers, spreading);
            Equip(player, embers);
            // The spreading trigger's 3-second cooldown is expected to be 0 after equipping.
            Assert.Equal(0f, Get(spreading, "_cooldownTime"));
            // The synergy is recomputed so the Arson keyword counts before the spread's multiplier
            // is read.
            player.playerComponents.inventory.UpdateSynergy();
            Game.Run(1.1f);

            PoolObject spread = NewPool("CursedLiveEmbersSpread", 1f).Spawn(true);
            // The spread prefab starts at 1, so the expected value is 3.75 × 1.5 = 5.625.
            Assert.Equal(3.75f * 1.5f, spread.GetComponentInChildren<SweepAttack>().hitInfo.damageMultiplier, 4);
            // Skill-hit burn is chance-based, so the loop hits until burn shows or 300 tries run
            // out.
            for (int i = 0; i < 300 && !monster.status.IsApplying(CharacterStatus.Kind.Burn); i++)
                Hit(player, monster, motion: Damage.MotionType.Skill);
            Assert.True(monster.status.IsApplying(CharacterStatus.Kind.Burn));
        }

        [Fact]
        public void J15_UnknownDarknessUncappedOneStackPerReviveKeptForTheRun()
        {
            // The save's random seed is shared state, so it is set for this test and restored in
            // finally.
            int seed = GameData.Save.instance.randomSeed;
            GameData.Save.instance.randomSeed = 715;
            try
            {
                Character player = Game.NewPlayer();
                Item dark = NewItem("UnknownDarkness");
                var bonus = new StackableStatBonus();
                Set(bonus, "_maxStack", 5);
                Set(bonus, "_statPerStack", Pp(Stat.Kind.PhysicalAttackDamage, 1.0));
                StackableStatBonusComponent stacks = Part<StackableStatBonusComponent>(dark, bonus);

                Equip(player, dark);
                // The bonus's stack cap of 5 is raised to 999 on equip.
                Assert.Equal(999, bonus.maxStack);
                player.ability.Add(bonus);
                player.ability.Add(bonus);
                // After two stack additions the test expects physical attack damage at 2.0.
                Assert.Equal(2.0, Final(player, Stat.Kind.PhysicalAttackDamage), 6);

                player.ability.Add(new Revive());
                var kill = new Damage(null, 1000, Damage.Attribute.Fixed, Damage.AttackType.Melee, Damage.MotionType.Basic);
                // 1000 fixed damage kills the player, so the Revive ability takes effect and the
                // item should gain one stack.
                player.health.TakeDamage(ref kill);
                Assert.Equal(1f, stacks.stack);
                stacks.stack = 0;
                Game.Run(1.1f);
                // The stack is zeroed and should be back at 1 after a second of frames, showing
                // the revive count is kept and reapplied for the run.
                Assert.Equal(1f, stacks.stack);
            }
            finally { GameData.Save.instance.randomSeed = seed; }
        }

        [Fact]
        public void J16_DesairDoublesSpiritDamageInAll()
        {
            Character player = Game.NewPlayer();
            Character monster = Game.NewMonster();
            Equip(player, NewItem("Desair"));
            // The test expects the spirit hit times 1.35 to equal twice the base 10, so the hit
            // itself is 20 / 1.35, about 14.81, while a plain hit stays 10.
            Assert.Equal(2.0, 1.35 * Hit(player, monster, "SpiritAttack") / 10, 4);
            Assert.Equal(10, Hit(player, monster), 6);
        }

        [Fact]
        public void J17_LughLightSpiritMakesSpiritsAttackTwiceAsOftenWhileHeld()
        {
            Character player = Game.NewPlayer();
            Item lugh = Equip(player, NewItem("LughLightSpirit"));
            // Holding the item doubles spirit attack cooldown speed to 2.0; after the drop and a
            // second of frames, it is back at 1.0.
            Assert.Equal(2.0, Final(player, Stat.Kind.SpiritAttackCooldownSpeed), 6);
            Drop(player, lugh);
            Game.Run(1.1f);
            Assert.Equal(1.0, Final(player, Stat.Kind.SpiritAttackCooldownSpeed), 6);
        }

        [Fact]
        public void J18_BoneOfSpeedBaseDamageX1Point5()
        {
            Character player = Game.NewPlayer();
            var speed = new BoneOfSpeed();
            Set(speed, "_baseDamage", 20.0);
            Item bone = NewItem("BoneOfSpeed");
            Part<BoneOfSpeedComponent>(bone, speed);
            Equip(player, bone);
            // The planted base damage of 20 is multiplied by 1.5 on equip, giving 30.
            Assert.Equal(30.0, Get(speed, "_baseDamage"));
        }

        [Fact]
        public void J19_SylphidsWingAdaptiveBladesAndAirborneAttackBonus()
        {
            Character player = Game.NewPlayer();
            player.movement = player.gameObject.AddComponent<Movement>();
            // Grounded state is set by hand; the airborne bonus is read only after frames run.
            player.movement.isGrounded = true;
            Projectile blade = new GameObject("WindBlade").AddComponent<Projectile>();
            FireProjectile fire = new GameObject("Fire").AddComponent<FireProjectile>();
            Set(fire, "_projectile", blade);
            OperationInfo info = new GameObject("Info").AddComponent<OperationInfo>();
            Set(info, "_operation", fire);
            var wing = new SylphidsWing();
            Set(wing, "_cycle", 10);
            Set(Get(wing, "_operations"), "_components", new[] { info });
            Item item = NewItem("SylphidsWing");
            Part<AbilityComponent>(item, wing);

            Equip(player, item);
            // Equipping sets adaptive force on the fired blade and cuts the wing's cycle from 10
            // to 6.
            Assert.True((bool)Get(blade, "_adaptiveForce"));
            Assert.Equal(6, Get(wing, "_cycle"));
            Game.Run(0.1f);
            Assert.Equal(1.0, Final(player, Stat.Kind.PhysicalAttackDamage), 6);
            player.movement.isGrounded = false;
            Game.Run(0.1f);
            // Airborne, both physical and magic damage sit at 1.5; landing and a few frames bring
            // physical back to 1.0.
            Assert.Equal(1.5, Final(player, Stat.Kind.PhysicalAttackDamage), 6);
            Assert.Equal(1.5, Final(player, Stat.Kind.MagicAttackDamage), 6);
            player.movement.isGrounded = true;
            Game.Run(0.1f);
            Assert.Equal(1.0, Final(player, Stat.Kind.PhysicalAttackDamage), 6);
        }

        [Fact]
        public void GearRules_MatchNameIgnoringCaseOrDisplayName_StarHitsEveryAbility_NzLeavesZeroAlone()
        {
            Character player = Game.NewPlayer();
            Item dawn = NewItem("BrightDawn");
            var trigger = new OperationByTrigger();
            Set(trigger, "_cooldownTime", 50f);
            var leather = new FrostGiantsLeather();
            Set(leather, "_cooldownTime", 40f);
            Part<AbilityComponent>(dawn, trigger);
            Part<AbilityComponent>(dawn, leather);
            Equip(player, dawn);
            // Both abilities under the item, of different types, get a cooldown of 30 from 50 and
            // 40.
            Assert.Equal(30f, Get(trigger, "_cooldownTime"));
            Assert.Equal(30f, Get(leather, "_cooldownTime"));

            // The Shards item is matched through this localized display name rather than its
            // GameObject name.
            Localization.SetString("item/Shards/name", "恐怖的刀刃碎片");
            Item shards = NewItem("Shards");
            var timed = new OperationByTrigger { duration = 4f };
            var untimed = new OperationByTrigger();
            Part<AbilityComponent>(shards, timed);
            Part<AbilityComponent>(shards, untimed);
            Equip(player, shards);
            // The timed trigger's duration goes from 4 to 5, while the untimed one stays at 0.
            Assert.Equal(5f, timed.duration);
            Assert.Equal(0f, untimed.duration);
        }

        [Fact]
        public void GearBuffLedger_TakesBackExactlyWhatEachCopyGave()
        {
            Character player = Game.NewPlayer();
            player.stat.AttachValues(Pp(Stat.Kind.CriticalChance, 0.05));
            double gold = GameData.Currency.gold.multiplier.total;
            // Two crowns add 0.1 chance each on top of 1.0 + 0.05, giving 1.25; two dolls add 0.3
            // gold each, giving +0.6.
            Item a = Equip(player, NewItem("crownofthorns"));
            Item b = Equip(player, NewItem("crownofthorns"));
            Item doll = Equip(player, NewItem("voodoodoll"));
            Item doll2 = Equip(player, NewItem("voodoodoll"));
            Assert.Equal(1.25, Final(player, Stat.Kind.CriticalChance), 6);
            Assert.Equal(gold + 0.6, GameData.Currency.gold.multiplier.total, 6);

            Drop(player, a);
            // A second OnDropped for the same copy must take back nothing more, which the 1.15
            // below confirms.
            a.OnDropped();
            Drop(player, doll);
            // One crown and one doll are gone: 1.25 − 0.1 = 1.15 chance and +0.3 gold.
            Assert.Equal(1.15, Final(player, Stat.Kind.CriticalChance), 6);
            Assert.Equal(gold + 0.3, GameData.Currency.gold.multiplier.total, 6);
            Drop(player, doll2);
            UnityEngine.Object.Destroy(b.gameObject);   // gone without a drop: the ledger's cleanup takes it back
            Game.Run(1.1f);
            // After doll2's drop and the destroyed crown's cleanup, chance is back to 1.0 + 0.05
            // and gold to its baseline.
            Assert.Equal(1.05, Final(player, Stat.Kind.CriticalChance), 6);
            Assert.Equal(gold, GameData.Currency.gold.multiplier.total, 6);
        }

        [Fact]
        public void ItemModules_LeaveAPlayerWhoNoLongerHoldsTheItemAlone()
        {
            Character player = Game.NewPlayer();
            Character monster = Game.NewMonster();
            Burn(monster);
            Item chest = Equip(player, NewItem("ChestOfFlames"));
            Item desair = Equip(player, NewItem("Desair"));
            Item pride = Equip(player, NewItem("UnbreakablePride"));
            Drop(player, chest);
            Drop(player, desair);
            Drop(player, pride);
            // A second of frames lets any per-frame clean-up run before the checks.
            Game.Run(1.1f);

            // A spirit hit on a burning target: neither the chest's +10% nor Desair's x2.
            Assert.Equal(10, Hit(player, monster, "SpiritAttack"), 6);
            monster.status.Remove(CharacterStatus.Kind.Burn);
            NewSweep(new GameObject("UnbreakablePridePillar"), 5f).Run(player);
            StandIn.Step();
            // The pillar sweep no longer burns once the pride item has been dropped.
            Assert.False(monster.status.IsApplying(CharacterStatus.Kind.Burn));
        }
    }
}
