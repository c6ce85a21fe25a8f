/*
 * Tests fifteen skull reworks, one test per job, followed by three tests for the tier checks, time
 * windows and amounts the jobs rest on. Each test builds the smallest setup it needs with the
 * builders at the top. Add and NewAction create components inactive, write their private fields by
 * reflection and only then activate them, so Awake sees the wiring. LevelPlayer, PressUpAttack and
 * Hit supply the level's player, an up-attack input and a basic melee hit. Tests then advance game
 * time in frames or seconds through Game.Run and assert on stats, gauges, cooldowns, statuses and
 * spawned objects.
 */
using System;
using System.Linq;
using System.Reflection;
using Characters;
using Characters.Abilities;
using Characters.Abilities.Customs;
using Characters.Abilities.Weapons;
using Characters.Abilities.Weapons.DavyJones;
using Characters.Abilities.Weapons.Gambler;
using Characters.Abilities.Weapons.GrimReaper;
using Characters.Abilities.Weapons.KingArthur;
using Characters.Actions;
using Characters.Actions.Constraints;
using Characters.Controllers;
using Characters.Cooldowns;
using Characters.Gear.Weapons;
using Characters.Gear.Weapons.Gauges;
using Characters.Movements;
using Characters.Operations;
using Characters.Operations.Attack;
using Characters.Operations.Customs.DavyJones;
using Characters.Operations.Decorator;
using Characters.Operations.Gauge;
using Characters.Operations.Summon;
using Characters.Projectiles;
using Level;
using Services;
using UnityEngine;
using Xunit;
using Action = Characters.Actions.Action;
using ProjectileAttack = Characters.Projectiles.Operations.InstantAttack;

namespace ZalmeZo.Tests
{
    /// <summary>Skull reworks J43-J57 (Alchemist to Clown) through the plug-in's start.</summary>
    [Collection("plugin")]
    public class SkullsATests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each one starts from Game.Clear.
        /// </summary>
        public SkullsATests() { Game.Clear(); }

        /// <summary>
        /// One frame at 60 per second, about 0.0167 s, for checks that need a single update.
        /// </summary>
        private const float Frame = 1f / 60f;

        // ---- builders ----

        private static void Set(object o, string field, object value)
        {
            // Type.GetField does not return private fields declared on a base class. The loop
            // therefore climbs from the runtime type through each base until one declares the
            // field.
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null) { f.SetValue(o, value); return; }
            }
            // No type in the chain declares the field, so the exception names the type and field
            // at once.
            throw new MissingFieldException(o.GetType().Name, field);
        }

        private static T Get<T>(object o, string field)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // The stored value is cast to T as it is, so a T that does not match throws at the
                // cast.
                if (f != null) return (T)f.GetValue(o);
            }
            throw new MissingFieldException(o.GetType().Name, field);
        }

        /// <summary>A child object holding a T whose fields (name, value pairs) are set before its Awake.</summary>
        private static T Add<T>(Component parent, string name, params object[] fields) where T : Component
        {
            var go = new GameObject(name);
            // The object stays inactive until the fields are written, because Unity runs Awake
            // only once the object is active. A null parent leaves the object at the scene root.
            go.SetActive(false);
            if (parent != null) go.transform.SetParent(parent.transform, false);
            T c = go.AddComponent<T>();
            // Fields come as name, value pairs: each even index is a name and the entry after it
            // is its value.
            for (int i = 0; i < fields.Length; i += 2) Set(c, (string)fields[i], fields[i + 1]);
            go.SetActive(true);
            return c;
        }

        /// <summary>An action with one motion (a child named motionName), set up by setup before its Awake.</summary>
        private static A NewAction<A>(Component parent, string name, Action.Type type, float length = 0f,
            string motionName = "Motion", System.Action<A, Motion> setup = null) where A : Action
        {
            var go = new GameObject(name);
            go.SetActive(false);
            go.transform.SetParent(parent.transform, false);
            A a = go.AddComponent<A>();
            a.type = type;
            // Add activates the motion's own object, but it stays inactive in the hierarchy until
            // the action's object is activated below.
            Motion m = Add<Motion>(a, motionName);
            m.length = length;
            // SimpleAction keeps its one motion in _motion; other actions take a motions array.
            if (a is SimpleAction) Set(a, "_motion", m); else a.motions = new[] { m };
            // setup runs while the action is still inactive, so any extra motions or fields it
            // wires are in place before Awake.
            setup?.Invoke(a, m);
            go.SetActive(true);
            return a;
        }

        private static Transform Child(Component parent, string name)
        {
            Transform t = new GameObject(name).transform;
            t.SetParent(parent.transform, false);
            return t;
        }

        private static CooldownSerializer TimeCooldown(float seconds)
        {
            var cd = new CooldownSerializer();
            // Writes the private _cooldownTime directly; the serializer's type is left at its
            // default.
            Set(cd, "_cooldownTime", seconds);
            return cd;
        }

        private static Weapon W(Character p) => p.playerComponents.inventory.weapon.current;

        private static ValueGauge GaugeOn(Component c, float max, float value = 0f)
        {
            // The gauge is not made the weapon's gauge here; tests that need that assign w.gauge
            // themselves.
            ValueGauge g = c.gameObject.AddComponent<ValueGauge>();
            g.maxValue = max;
            g.Set(value);
            return g;
        }

        /// <summary>The level's player, as Service.levelManager.player gives it.</summary>
        private static void LevelPlayer(Character p)
        {
            var go = new GameObject("Service");
            Service s = go.AddComponent<Service>();
            s.levelManager = go.AddComponent<LevelManager>();
            s.levelManager.player = p;
        }

        private static PlayerInput PressUpAttack(Character p)
        {
            PlayerInput input = p.gameObject.AddComponent<PlayerInput>();
            // Up with attack held is the input that the up-attack jobs J43, J54 and J55 react to.
            input.direction = new Vector2(0f, 1f);
            input.attack.SetPressed(true);
            return input;
        }

        private static void Hit(Character from, Character to, double amount = 1)
        {
            // A physical melee basic hit of the given amount, 1 by default.
            Damage d = new Damage(from, amount, Damage.Attribute.Physical, Damage.AttackType.Melee, Damage.MotionType.Basic);
            from.TryAttackCharacter(Game.TargetOf(to), ref d);
        }

        // ---- one test per job ----

        [Fact]
        public void J43_AlchemistSummonLeavesTheSkillSlotsAndCastsOnUpAttack()
        {
            Character p = Game.NewPlayer("Alchemist_2");
            Weapon w = W(p);
            Action summon = NewAction<Action>(w, "UnstableSummon", Action.Type.Skill, 1f);
            SkillInfo si = summon.gameObject.AddComponent<SkillInfo>();
            si.key = "UnstableSummon";
            Set(si, "_hasAlways", true);
            w.InitializeSkills();
            // The summon is marked always held through _hasAlways, yet after InitializeSkills it
            // is not among the current skills.
            Assert.DoesNotContain(si, w.currentSkills);

            Action attack = NewAction<Action>(p, "Attack", Action.Type.Attack, 1f);
            Game.Run(Frame);
            PressUpAttack(p);
            // Processing the attack with up held starts the summon instead, and the attack itself
            // does not run.
            attack.Process();
            Assert.True(summon.running);
            Assert.False(attack.running);
        }

        [Fact]
        public void J44_ChampionGaugeDoublesGainsClearsAfterRageAndGains50OnSwap()
        {
            Character p = Game.NewPlayer("Fighter", "Skul");
            Weapon w = W(p);
            ValueGauge g = GaugeOn(w, 100f);
            w.gauge = g;
            // After just over a second, gains are doubled: adding 10 leaves 20.
            Game.Run(1.1f);
            g.Add(10f);
            Assert.Equal(20f, g.currentValue);

            var rage = new FighterPassive { buffAttached = true };
            Set(rage, "_gauge", g);
            // The first update sees the rage buff on. When the buff is off at the next update with
            // 30 s left, both the remaining time and the gauge are cleared.
            rage.UpdateTime(Frame);
            rage.buffAttached = false;
            rage.remainTime = 30f;
            rage.UpdateTime(Frame);
            Assert.Equal(0f, rage.remainTime);
            Assert.Equal(0f, g.currentValue);

            // Swapping away and back puts 50 into the gauge that the rage just emptied.
            p.playerComponents.inventory.weapon.ChangeWeapon(1);
            p.playerComponents.inventory.weapon.ChangeWeapon(0);
            Assert.Equal(50f, g.currentValue);
        }

        [Fact]
        public void J45_DarkPaladinDarkWaveMovesAndNeedsNoCharge()
        {
            Character p = Game.NewPlayer("DarkPaladin");
            Weapon w = W(p);
            Motion early = null, finish = null;
            ChargeAction wave = NewAction<ChargeAction>(w, "DarkWave", Action.Type.Skill, 1f, "Charging", (a, m) =>
            {
                early = Add<Motion>(a, "EarlyFinish");
                finish = Add<Motion>(a, "Finish");
                // Only the early finish blocks movement here. After a frame no motion in the
                // action's list does, and the early finish slot holds the full finish.
                early.blockMovement = true;
                Set(a, "_earlyFinish", early);
                Set(a, "_finish", finish);
            });
            wave.gameObject.AddComponent<SkillInfo>().key = "DarkWave";
            w.InitializeSkills();
            Game.Run(Frame);
            Assert.All(wave.motions, m => Assert.False(m.blockMovement));
            Assert.Same(finish, Get<Motion>(wave, "_earlyFinish"));
        }

        [Fact]
        public void J46_DavyJonesLoadsTwoSpecialShellsAtSkillStart()
        {
            Character p = Game.NewPlayer("DavyJones");
            var passive = p.gameObject.AddComponent<DavyJonesPassiveComponent>();
            PushCannonBall push = null;
            ChainAction skill = NewAction<ChainAction>(W(p), "Barrage", Action.Type.Skill, 1f, "Motion",
                (a, m) => push = Add<PushCannonBall>(a, "Push", "_type", (CannonBallType)2, "_count", 1, "_passive", passive));
            // Starting the skill alone loads two shells.
            Assert.True(skill.TryStart());
            var balls = Get<System.Collections.Generic.List<CannonBallType>>(Get<DavyJonesPassive>(passive, "_passive"), "_cannonBalls");
            Assert.Equal(2, balls.Count);
            push.Run(p); // the skill's own push, reached later: already loaded at start
            Assert.Equal(2, balls.Count);
            push.Run(p); // a push without a skill start loads two by itself
            Assert.Equal(4, balls.Count);
        }

        [Fact]
        public void J47_GamblerChipsKeptOnSwapSkillSpeedWhileHeldSpeedOnLoss()
        {
            Character p = Game.NewPlayer("Gambler", "Skul");
            Weapon w = W(p);
            ValueGauge chips = GaugeOn(w, 7f);
            var passive = new GamblerPassive();
            // The chips max out at 7, and the passive's setting gives 0.1 skill attack speed per
            // chip.
            Set(passive, "_stackGauge", chips);
            Set(passive, "_statPerStack", new Stat.Values(new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.SkillAttackSpeed, 0.1)));
            p.ability.Add(passive);

            chips.Set(3f);
            // Three chips read as 2.0 skill attack speed.
            Assert.Equal(2.0, p.stat.GetFinal(Stat.Kind.SkillAttackSpeed), 6);
            // Dropping from three chips to two gives 2.0 movement speed, which is gone again after
            // 7.1 s.
            chips.Set(2f);
            Assert.Equal(2.0, p.stat.GetFinal(Stat.Kind.MovementSpeed), 6);
            Game.Run(7.1f);
            Assert.Equal(1.0, p.stat.GetFinal(Stat.Kind.MovementSpeed), 6);

            // Swapped away: the weapon is hidden and its passive removed, but the chips stay on.
            w.state = Characters.Gear.Gear.State.Equipped;
            w.gameObject.SetActive(false);
            // Removing the passive is refused while its weapon is only hidden and still Equipped,
            // and the skill attack speed stays.
            p.ability.Remove(passive);
            Assert.True(p.ability.Contains(passive));
            Assert.Equal(2.0, p.stat.GetFinal(Stat.Kind.SkillAttackSpeed), 6);
            // Dropped for good: taken off within a second.
            w.state = Characters.Gear.Gear.State.Dropped;
            Game.Run(1.1f);
            Assert.False(p.ability.Contains(passive));
        }

        [Fact]
        public void J48_GamblerJokerStunsAndSkillsThrowJokers()
        {
            Character p = Game.NewPlayer("Gambler");
            Character m = Game.NewMonster(health: 1000);
            // A root projectile with the joker card's name, owned by the player.
            Projectile joker = Add<Projectile>(null, "Gambler_BasicAttack_Card_Joker");
            joker.owner = p;
            ProjectileAttack blast = Add<ProjectileAttack>(joker, "Explosion");
            // Its explosion alone stuns the monster.
            blast.Run(joker);
            Assert.True(m.status.IsApplying(CharacterStatus.Kind.Stun));

            // The joker slot of the third basic attack.
            Transform slot = Child(p, "ComboAttack3");
            // Builds ComboAttack3, To Random, [1] and Operation under the player, the path where
            // the joker's FireProjectile sits.
            foreach (string n in new[] { "To Random", "[1]", "Operation" }) slot = Child(slot, n);
            Add<FireProjectile>(slot, "FireProjectile", "_projectile", joker);
            Game.Run(1.1f);
            int casts = 0;
            // Casts new skills until one throws a joker, at most 80 times so an unlucky run still
            // ends. Exactly one copy must have been thrown.
            for (; casts < 80 && Thrown(p) == 0; casts++)
                NewAction<Action>(p, "BlackJack", Action.Type.Skill, 1f).TryStart();
            Assert.Equal(1, Thrown(p));
        }

        /// <summary>
        /// Instantiated copies end in (Clone) and are owned by p; the root joker built in the test
        /// has no such suffix.
        /// </summary>
        private static int Thrown(Character p) =>
            UnityEngine.Object.FindObjectsOfType<Projectile>().Count(x => x.name.EndsWith("(Clone)") && x.owner == p);

        [Fact]
        public void J49_GamblerEnergyFillsFromChipsAndForcesTenGreatSuccesses()
        {
            // The level is reset before the player is made.
            Add<LevelManager>(null, "Level").ResetGame();
            Character p = Game.NewPlayer("Gambler");
            ValueGauge chips = GaugeOn(W(p), 7f);
            AddGaugeValue gain = Add<AddGaugeValue>(W(p), "Chip", "_gaugeWithValue", chips, "_amount", 1f);

            var scene = Add<Scenes.GameBase>(null, "Scene");
            scene.uiManager = scene.gameObject.AddComponent<UI.UIManager>();
            scene.uiManager.headupDisplay = scene.gameObject.AddComponent<UI.Hud.HeadupDisplay>();
            // The gauge bar sits on the headup display, and the energy text is read from it.
            UI.GaugeBar bar = scene.gameObject.AddComponent<UI.GaugeBar>();
            Set(scene.uiManager.headupDisplay, "_gaugeBar", bar);
            var passive = new GamblerPassive();
            Set(passive, "_stackGauge", chips);
            p.ability.Add(passive);

            // Nine chips show as 90 of 100, ten energy per chip; the tenth turns the bar into BIG
            // 10 / 10.
            for (int i = 0; i < 9; i++) gain.Run();
            Game.Run(Frame);
            Assert.Equal("90 / 100", bar.gauge.displayText);
            gain.Run();
            Game.Run(Frame);
            Assert.Equal("BIG 10 / 10", bar.gauge.displayText);

            // Skill result weights 2/7/1: the great success [0] every time, ten times.
            var counts = new ValueGauge[3];
            var draw = new OperationWithWeight.Subcomponents();
            var parts = new OperationWithWeight[3];
            float[] weights = { 2f, 7f, 1f };
            for (int i = 0; i < 3; i++)
            {
                counts[i] = GaugeOn(new GameObject("Count" + i).transform, 100f);
                parts[i] = Add<OperationWithWeight>(null, "Result" + i, "_weight", weights[i],
                    "_operation", Add<AddGaugeValue>(null, "Add", "_gaugeWithValue", counts[i], "_amount", 1f));
            }
            Set(draw, "_components", parts);
            // Ten draws with weights 2, 7 and 1 all land on the first result.
            for (int i = 0; i < 10; i++) draw.RunWeightedRandom(p);
            Assert.Equal(10f, counts[0].currentValue);
            // After the ten forced results the buff is over, and the bar falls back to 0 / 100
            // after a frame.
            Assert.False(Patch_Gambler_EnergyBar.IsBuffActive(p));
            Game.Run(Frame);
            Assert.Equal("0 / 100", bar.gauge.displayText);
        }

        [Fact]
        public void J50_GlacialSkullSlashFreezesAfterSkillHibernatesOnHitAndSpeedsUp()
        {
            Character p = Game.NewPlayer("GlacialSkull_3");
            Weapon w = W(p);
            // Legendary rarity is what lifts the freeze chance to 10; in the tier test, Unique
            // gives 6 and Rare keeps 3.
            w.rarity = Rarity.Legendary;
            Character m = Game.NewMonster(health: 1000);
            // The slash needs a frozen enemy within range 5, yet the TryStart below succeeds with
            // none frozen.
            Action slash = NewAction<Action>(w, "GlacierSlash", Action.Type.Skill, 1f, "Motion",
                (a, mo) => Set(Get<Constraint.Subcomponents>(a, "_constraints"), "_components",
                    new Constraint[] { Add<EnemyStatusWithinRangeConstraint>(a, "Frozen", "_kind", CharacterStatus.Kind.Freeze, "_range", 5f) }));
            Action skill = NewAction<Action>(w, "IceSpear", Action.Type.Skill, 1f);
            Action swap = NewAction<Action>(Child(w, "Swap"), "Hibernate", Action.Type.Swap, 3f);
            // The aura under Ability Attacher starts at 5.
            ApplyStatus aura = Add<ApplyStatus>(Child(w, "Ability Attacher"), "Aura", "_chance", 5);
            var freeze = new ApplyStatusOnGaveDamage();
            Set(freeze, "_chance", 3);
            Set(freeze, "_status", new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Freeze));
            p.ability.Add(freeze);
            Game.Run(Frame);
            // One frame in, the slash runs 1.5 times faster and the aura chance is 20.
            Assert.Equal(1.5f, slash.extraSpeedMultiplier);
            Assert.Equal(20, Get<int>(aura, "_chance"));

            // A slash without a skill before it only hurts; after a skill it freezes.
            Assert.True(slash.TryStart());
            Hit(p, m);
            // The hit raises the freeze-on-hit chance from 3 to 10. The ability is then removed
            // and the status cleared, so only the slash can freeze next.
            Assert.Equal(10, Get<int>(freeze, "_chance"));
            p.ability.Remove(freeze);
            m.status.Remove(CharacterStatus.Kind.Freeze);
            Game.Run(0.5f);
            // A skill shortly before the slash makes the slash's next hit freeze.
            skill.TryStart();
            Game.Run(Frame);
            slash.TryStart();
            Hit(p, m);
            Assert.True(m.status.freezed);

            // Hit: hibernate; hit again within the 10 s cooldown: not again.
            Hit(m, p);
            Assert.True(swap.running);
            swap.motions[0].EndBehaviour();
            Game.Run(1f);
            Hit(m, p);
            Assert.False(swap.running);
        }

        [Fact]
        public void J51_GrimReaperSkillsGetTwoChargesAt100Souls()
        {
            Character p = Game.NewPlayer("GrimReaper");
            Action skill = NewAction<Action>(W(p), "SoulHarvest", Action.Type.Skill, 1f);
            skill.cooldown = TimeCooldown(10f);
            SkillInfo si = skill.gameObject.AddComponent<SkillInfo>();
            var passive = new GrimReaperPassive();
            Set(passive, "_skills", new[] { si });
            // 99 souls leave one charge and the hundredth gives two, so two starts succeed back to
            // back and the third fails.
            for (int i = 0; i < 99; i++) passive.AddStack();
            Assert.Equal(1, skill.cooldown.time.maxStack);
            passive.AddStack();
            Assert.True(skill.TryStart());
            Assert.True(skill.TryStart());
            Assert.False(skill.TryStart());
        }

        [Fact]
        public void J52_HighWarlockOverdriveHastesTwoCastsThenCoolsDown40s()
        {
            Character p = Game.NewPlayer("HighWarlock");
            // Registered as the level's player before any time runs.
            LevelPlayer(p);
            Action orb = NewAction<Action>(W(p), "AbyssOrb", Action.Type.Normal, 1f);
            orb.cooldown = TimeCooldown(10f);
            Game.Run(1.1f);

            Assert.True(orb.TryStart());
            // A cast sets charging speed to 31 and leaves the orb's cooldown usable; ending the
            // motion returns speed to 1.
            Assert.Equal(31.0, p.stat.GetFinal(Stat.Kind.ChargingSpeed), 6);
            Assert.True(orb.cooldown.canUse);
            orb.motions[0].EndBehaviour();
            Assert.Equal(1.0, p.stat.GetFinal(Stat.Kind.ChargingSpeed), 6);
            // The second cast is hasted as well.
            Assert.True(orb.TryStart());
            Assert.Equal(31.0, p.stat.GetFinal(Stat.Kind.ChargingSpeed), 6);
            orb.motions[0].EndBehaviour();

            // In the 40 s cooldown a cast is a plain one: no haste, its own cooldown stays.
            orb.cooldown.time.stacks = 1;
            Assert.True(orb.TryStart());
            Assert.Equal(1.0, p.stat.GetFinal(Stat.Kind.ChargingSpeed), 6);
            Assert.False(orb.cooldown.canUse);
        }

        [Fact]
        public void J53_HunterMovesWhileChargingAndSniperHasFlatCrit()
        {
            Character p = Game.NewPlayer("Hunter_3");
            p.movement = p.gameObject.AddComponent<Movement>();
            LevelPlayer(p);
            var distance = new ModifyDamageByDistance();
            // Distance-based crit values that the assertions below expect to be zeroed.
            Set(distance, "additionalCriticalChance", 0.3f);
            Set(distance, "_additionalCriticalDamagePercentMultiplier", 1.2f);
            // An AbilityAttacher under the weapon carries the distance ability through an
            // AbilityComponent.
            Add<AbilityAttacher>(W(p), "Distance", "_abilityComponent", Add<AbilityComponent>(W(p), "Component", "_ability", distance));
            Action shot = NewAction<Action>(W(p), "PiercingShot", Action.Type.Skill, 2f, "Charging", (a, m) => m.blockMovement = true);
            shot.TryStart();
            // Movement is blocked at the start of the charge and free again a frame later.
            Assert.True(p.movement.blocked.value);
            Game.Run(Frame);
            Assert.False(p.movement.blocked.value);
            // The flat crit shows as 1.5 final chance, while the ability's extra chance and crit
            // damage multiplier read 0.
            Assert.Equal(1.5, p.stat.GetFinal(Stat.Kind.CriticalChance), 6);
            Assert.Equal(0f, Get<float>(distance, "additionalCriticalChance"));
            Assert.Equal(0f, Get<float>(distance, "_additionalCriticalDamagePercentMultiplier"));
        }

        [Fact]
        public void J54_StoneMonkeyRushInvincibleClonesOnUpAttackSwapGaugeNoChargeOwnerHits()
        {
            Character p = Game.NewPlayer("StoneMonkey_4");
            p.movement = p.gameObject.AddComponent<Movement>();
            Weapon w = W(p);
            ValueGauge g = GaugeOn(w, 100f);
            w.gauge = g;
            // Changing to the same slot counts as a swap and puts 50 into the empty gauge.
            p.playerComponents.inventory.weapon.ChangeWeapon(0);
            Assert.Equal(50f, g.currentValue);

            Character m = Game.NewMonster();
            Action rush = NewAction<Action>(w, "JinguRush", Action.Type.Skill, 1f);
            rush.TryStart();
            // During the rush a 10-point hit leaves 100 health; after its motion ends, the same
            // hit takes 10.
            Hit(m, p, 10);
            Assert.Equal(100, p.health.currentHealth);
            rush.motions[0].EndBehaviour();
            Hit(m, p, 10);
            Assert.Equal(90, p.health.currentHealth);

            GameObject clone = new GameObject("Bunshin");
            Action bunshin = NewAction<Action>(w, "Passive_Bunshin", Action.Type.Skill, 1f, "Motion", (a, mo) =>
            {
                var cd = new CooldownSerializer { type = CooldownSerializer.Type.Gauge };
                // Each group of clones costs 20 from the gauge.
                Set(cd, "_requiredAmount", 20);
                a.cooldown = cd;
                var summon = Add<SummonMinion>(mo, "Summon", "_minion", clone);
                Set(mo, "_operationInfos", new[] { Add<OperationInfo>(mo, "Info", "_operation", summon) });
            });
            p.actions.Add(bunshin);
            // 65 energy covers three groups of 20, so three clones appear and 5 energy is left.
            g.Set(65f);
            PressUpAttack(p);
            Game.Run(Frame);
            Assert.Equal(3, UnityEngine.Object.FindObjectsOfType<GameObject>().Count(o => o.name == "Bunshin(Clone)"));
            Assert.Equal(5f, g.currentValue);

            Motion finish = null;
            ChargeAction cloud = NewAction<ChargeAction>(w, "Cloud", Action.Type.Skill, 1f, "Charging", (a, mo) =>
            {
                finish = Add<Motion>(a, "Finish");
                Set(a, "_earlyFinish", Add<Motion>(a, "EarlyFinish"));
                Set(a, "_finish", finish);
            });
            // As with DarkWave, the early finish slot now holds the full finish.
            Assert.Same(finish, Get<Motion>(cloud, "_earlyFinish"));

            SweepAttack sweep = Add<SweepAttack>(null, "StoneMonkey_Bunshin_Attack");
            // The attack is marked Additional, yet after running it hits as Melee.
            Set(sweep.hitInfo, "_type", Damage.AttackType.Additional);
            sweep.Run(p);
            Assert.Equal(Damage.AttackType.Melee, sweep.hitInfo.attackType);
        }

        [Fact]
        public void J55_KingArthurFullManaUpAttackTransformsAndReleasesRadiance()
        {
            Character p = Game.NewPlayer("KingArthur");
            Weapon w = W(p);
            // A full mana gauge of 100.
            ValueGauge g = GaugeOn(w, 100f, 100f);
            w.gauge = g;
            Weapon enhanced = Add<Weapon>(p, "KingArthur_2");
            var polymorph = new PolymorphPassive();
            Set(polymorph, "_polymorphWeapon", enhanced);
            var hold = new KingArthurPolymorphPassive();
            Set(hold, "_gauge", g);
            Set(hold, "_manaCost", 10f);
            Add<KingArthurPolymorphPassiveComponent>(enhanced, "Passive", "_ability", hold);
            Action change = NewAction<Action>(w, "Change To Enhanced", Action.Type.Skill, 0.05f);
            // Starting the change motion adds the polymorph and the hold ability that the enhanced
            // weapon's component carries.
            change.motions[0].onStart += () => { p.ability.Add(polymorph); p.ability.Add(hold); };
            Action wave = NewAction<Action>(enhanced, "SwordWave", Action.Type.Skill, 1f);
            p.actions.Add(change);
            p.actions.Add(wave);

            // An up attack at full mana; within 0.3 s the enhanced weapon is the polymorph and
            // SwordWave is running.
            PressUpAttack(p);
            Game.Run(0.3f);
            Assert.Same(enhanced, p.playerComponents.inventory.weapon.polymorphWeapon);
            Assert.True(wave.running);
            // The remaining maintain time is read from the hold ability's instance and must lie
            // between 9.5 and 10 s.
            Assert.InRange(Get<float>(Get<KingArthurPolymorphPassive.Instance>(hold, "_instance"), "_maintainTime"), 9.5f, 10f);
        }

        [Fact]
        public void J56_LivingArmorSwapEnergyAndStableFreeSkill()
        {
            Character p1 = Game.NewPlayer("LivingArmor");
            ValueGauge g1 = GaugeOn(W(p1), 100f);
            // A switch add of 30 gives 50 on the first LivingArmor.
            Add<AddGaugeValue>(Child(W(p1), "Switch"), "Add", "_gaugeWithValue", g1, "_amount", 30f).Run();
            Assert.Equal(50f, g1.currentValue);
            Game.Clear();

            Character p = Game.NewPlayer("LivingArmor_2");
            LevelPlayer(p);
            ValueGauge g = GaugeOn(W(p), 200f, 20f);
            g.secondBar = true;
            AddGaugeValue tick = Add<AddGaugeValue>(null, "Tick", "_gaugeWithValue", g, "_amount", 10f);
            // Ten repeats of 10 starting from 20 make 120 on the second tier, the plain sum.
            Add<Repeater>(Child(W(p), "Switch"), "Repeat", "_times", 10, "_toRepeat", tick).Run(p);
            Assert.Equal(120f, g.currentValue);

            var armor = new LivingArmorPassive();
            Set(armor, "_gauge", g);
            Game.Run(0.1f);
            // The gauge is filled to 200 after 0.1 s. The three Expire calls at 0.5, 1.0 and 1.3 s
            // later meet the fill grace, the free skill and then a paid one that empties the
            // gauge.
            g.Set(200f);
            Game.Run(0.5f);
            armor.Expire(); // the first look at a full gauge falls in the fill grace
            Game.Run(0.5f);
            armor.Expire(); // the stable state's first skill is free
            Assert.Equal(200f, g.currentValue);
            Game.Run(0.3f);
            armor.Expire();
            Assert.Equal(0f, g.currentValue);
        }

        [Fact]
        public void J57_ClownAttacksTwiceInAirJumpsTwiceOnSwapAndReusesClimaxInAir()
        {
            Character p = Game.NewPlayer("Clown");
            p.movement = p.gameObject.AddComponent<Movement>();
            Weapon w = W(p);
            Action attack = NewAction<Action>(w, "AirAttack", Action.Type.Attack, 0.1f, "Motion",
                (a, m) => Set(Get<Constraint.Subcomponents>(a, "_constraints"), "_components",
                    new Constraint[] { Add<LimitedTimesOnAirConstraint>(a, "OnAir") }));
            // Two air attacks pass the LimitedTimesOnAir constraint; the third does not.
            Assert.True(attack.TryStart());
            Assert.True(attack.TryStart());
            Assert.False(attack.TryStart());

            int jumps = 0;
            SimpleAction swap = NewAction<SimpleAction>(w, "Swap", Action.Type.Swap, 0.5f);
            swap.motion.onStart += () => jumps++;
            // The swap's motion starts twice within 0.6 s.
            Assert.True(swap.TryStart());
            Game.Run(0.6f);
            Assert.Equal(2, jumps);

            SimpleAction climax = NewAction<SimpleAction>(w, "Highlight", Action.Type.Secondary, 1f);
            climax.cooldown = TimeCooldown(20f);
            // The climax can be started again 0.1 s later while in the air, but not a third time.
            Assert.True(climax.TryStart());
            Game.Run(0.1f);
            Assert.True(climax.TryStart());
            Game.Run(0.1f);
            Assert.False(climax.TryStart());
        }
            // ---- the branches the jobs rest on ----

        [Fact]
        public void Tiers_HunterCritByWeaponNameAndGlacialFreezeByRarity()
        {
            Character p = Game.NewPlayer("Hunter_3", "Hunter");
            LevelPlayer(p);
            Game.Run(Frame);
            // Final values fit 1 plus percentage points, so Hunter_3's 1.5 is a flat 50 points of
            // crit.
            Assert.Equal(1.5, p.stat.GetFinal(Stat.Kind.CriticalChance), 6);
            // Sniper: each point of crit over 100% gives two of crit damage, up to +50%.
            p.stat.AttachValues(new Stat.Values(new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.CriticalChance, 0.6)));
            Game.Run(1.1f);
            Assert.Equal(1.2, p.stat.GetFinal(Stat.Kind.CriticalDamage), 6);
            p.stat.AttachValues(new Stat.Values(new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.CriticalChance, 0.4)));
            Game.Run(1.1f);
            Assert.Equal(1.5, p.stat.GetFinal(Stat.Kind.CriticalDamage), 6);
            // Plain Hunter: neither.
            p.playerComponents.inventory.weapon.ChangeWeapon(1);
            Game.Run(Frame);
            Assert.Equal(2.0, p.stat.GetFinal(Stat.Kind.CriticalChance), 6);
            Assert.Equal(1.0, p.stat.GetFinal(Stat.Kind.CriticalDamage), 6);

            // Another legendary skull's freeze-on-hit keeps its chance.
            foreach (var (skull, rarity, chance) in new[] { ("GlacialSkull", Rarity.Unique, 6), ("GlacialSkull", Rarity.Rare, 3), ("Hunter", Rarity.Legendary, 3) })
            {
                // Each case starts from a cleared game. A Unique GlacialSkull doubles 3 to 6,
                // while a Rare one and a Legendary Hunter keep 3.
                Game.Clear();
                Character g = Game.NewPlayer(skull);
                W(g).rarity = rarity;
                var freeze = new ApplyStatusOnGaveDamage();
                Set(freeze, "_chance", 3);
                Set(freeze, "_status", new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Freeze));
                g.ability.Add(freeze);
                Hit(g, Game.NewMonster());
                Assert.Equal(chance, Get<int>(freeze, "_chance"));
            }
        }

        [Fact]
        public void Windows_SlashTicketLasts03sOverdriveLapsesAfter20sClimaxEndsOnLanding()
        {
            Character p = Game.NewPlayer("GlacialSkull_3");
            Weapon w = W(p);
            Action skill = NewAction<Action>(w, "IceSpear", Action.Type.Skill, 1f);
            Action slash = NewAction<Action>(w, "GlacierSlash", Action.Type.Skill, 2f);
            Character[] m = { Game.NewMonster(), Game.NewMonster(), Game.NewMonster() };
            // Hits land at 0, 0.2 and 0.4 s after the slash, and only the first two freeze, so the
            // window closes between 0.2 and 0.4 s.
            skill.TryStart();
            Game.Run(Frame);
            slash.TryStart();
            Hit(p, m[0]);
            Game.Run(0.2f);
            Hit(p, m[1]);
            Game.Run(0.2f);
            Hit(p, m[2]);
            Assert.Equal(new[] { true, true, false }, m.Select(x => x.status.freezed));

            Game.Clear();
            Character hw = Game.NewPlayer("HighWarlock");
            LevelPlayer(hw);
            Action orb = NewAction<Action>(W(hw), "AbyssSpike", Action.Type.Normal, 1f);
            orb.cooldown = TimeCooldown(10f);
            Game.Run(1.1f);
            orb.TryStart();
            orb.motions[0].EndBehaviour();
            // After 20.1 s without a second cast the overdrive has lapsed, so the next cast counts
            // as a first one and leaves the cooldown usable.
            Game.Run(20.1f);
            orb.TryStart(); // a first cast again: its cooldown is cleared once more
            Assert.True(orb.cooldown.canUse);

            Game.Clear();
            Character c = Game.NewPlayer("Clown");
            c.movement = c.gameObject.AddComponent<Movement>();
            SimpleAction climax = NewAction<SimpleAction>(W(c), "Highlight", Action.Type.Secondary, 1f);
            climax.cooldown = TimeCooldown(20f);
            Assert.True(climax.TryStart());
            // Touching ground and lifting off again counts as a landing, after which the climax
            // cannot be restarted.
            c.movement.isGrounded = true;
            c.movement.isGrounded = false;
            Game.Run(0.1f);
            Assert.False(climax.TryStart());
        }

        [Fact]
        public void Amounts_SpendingRemaindersAndCharges()
        {
            // Champion: spending is not doubled.
            Character f = Game.NewPlayer("Fighter");
            ValueGauge fg = GaugeOn(W(f), 100f, 50f);
            W(f).gauge = fg;
            Game.Run(1.1f);
            // Spending 30 from 50 leaves 20, so only gains are doubled.
            fg.Add(-30f);
            Assert.Equal(20f, fg.currentValue);

            // Stone Monkey: less than one group's cost summons nothing and keeps the energy.
            Game.Clear();
            Character s = Game.NewPlayer("StoneMonkey_3");
            ValueGauge sg = GaugeOn(W(s), 100f, 15f);
            W(s).gauge = sg;
            Action bunshin = NewAction<Action>(W(s), "Passive_Bunshin", Action.Type.Skill, 1f, "Motion",
                (a, mo) => Add<SummonMinion>(mo, "Summon", "_minion", new GameObject("Bunshin")));
            s.actions.Add(bunshin);
            PressUpAttack(s);
            Game.Run(Frame);
            // 15 energy is below one group's cost, so no clone appears and the energy is kept.
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<GameObject>(), o => o.name == "Bunshin(Clone)");
            Assert.Equal(15f, sg.currentValue);

            // Grim Reaper: a skill with more charges is left alone; later souls refill nothing.
            Action one = NewAction<Action>(s, "One", Action.Type.Skill, 1f);
            Action three = NewAction<Action>(s, "Three", Action.Type.Skill, 1f);
            one.cooldown = TimeCooldown(10f);
            three.cooldown = TimeCooldown(10f);
            Set(three.cooldown, "_maxStack", 3);
            var grim = new GrimReaperPassive();
            Set(grim, "_skills", new[] { one.gameObject.AddComponent<SkillInfo>(), three.gameObject.AddComponent<SkillInfo>() });
            // 100 souls give the one-charge skill two charges, while the three-charge skill stays
            // at 3.
            for (int i = 0; i < 100; i++) grim.AddStack();
            one.TryStart();
            // After one charge is used, another soul does not refill it, so stacks stays 1.
            grim.AddStack();
            Assert.Equal(1, one.cooldown.time.stacks);
            Assert.Equal(3, three.cooldown.time.maxStack);

            // Davy Jones: only special shells (type 2 and up) pushed one at a time are doubled.
            var davy = new DavyJonesPassive();
            // Type 1 with count 1 adds 1, type 3 with count 1 is doubled to 2, and type 3 with
            // count 3 adds 3, for 6 in all.
            davy.Push((CannonBallType)1, 1);
            davy.Push((CannonBallType)3, 1);
            davy.Push((CannonBallType)3, 3);
            Assert.Equal(6, Get<System.Collections.Generic.List<CannonBallType>>(davy, "_cannonBalls").Count);
        }
    }
}
