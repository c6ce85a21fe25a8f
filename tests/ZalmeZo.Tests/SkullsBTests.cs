/*
 * Exercises, with xUnit, the changes the plug-in makes to a run of skull weapons. Each test builds
 * a bare player, weapon, actions, gauges or monsters from fresh GameObjects, writes private fields
 * by reflection through HarmonyLib's AccessTools, and advances time with Game.Run. It then asserts
 * on final stats, cooldowns, gauge values, damage multipliers or which operations ran. The
 * constructor clears shared game state before each test, and the collection attribute keeps these
 * tests from running in parallel with others in the same collection. The J tests check each
 * skull's effect; the later tests check time limits, lapses, the untouched path for other skulls,
 * and repeated use.
 */
using System.Linq;
using Characters;
using Characters.Abilities;
using Characters.Abilities.CharacterStat;
using Characters.Abilities.Customs;
using Characters.Abilities.Triggers;
using Characters.Abilities.Weapons.Minotaurus;
using Characters.Abilities.Weapons.Torr;
using Characters.Actions;
using Characters.Actions.Constraints;
using Characters.Controllers;
using Characters.Cooldowns;
using Characters.Gear.Weapons;
using Characters.Gear.Weapons.Gauges;
using Characters.Marks;
using Characters.Operations;
using Characters.Operations.Attack;
using Characters.Operations.Customs;
using Characters.Operations.Decorator;
using Characters.Operations.Gauge;
using Characters.Operations.Health;
using Characters.Operations.Movement;
using CutScenes.Shots.Events.Customs;
using Data;
using HarmonyLib;
using Level;
using Services;
using UnityEngine;
using Xunit;
using Action = Characters.Actions.Action;
using Motion = Characters.Actions.Motion;
using Object = UnityEngine.Object;

namespace ZalmeZo.Tests
{
    /// <summary>The skulls from Minotaurus to Berserker (J58-J74), through the plug-in's own start.</summary>
    [Collection("plugin")]
    public class SkullsBTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so Game.Clear runs before each one and no
        /// test sees players or objects left by an earlier test.
        /// </summary>
        public SkullsBTests() { Game.Clear(); }

        // ---------------- builders ----------------

        /// <summary>A level whose player is the given character (what LevelManager.player returns).</summary>
        private static void Level(Character player)
        {
            // Both components sit on one new object. Call this after creating the character and
            // before running time, so code that asks the level for its player finds this one.
            var go = new GameObject("Service");
            Service service = go.AddComponent<Service>();
            service.levelManager = go.AddComponent<LevelManager>();
            service.levelManager.player = player;
        }

        private static T Child<T>(Component parent, string name) where T : Component
        {
            // Passing false to SetParent keeps the local transform values instead of preserving
            // the world position; a null parent leaves the object at the scene root.
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent.transform, false);
            return go.AddComponent<T>();
        }

        private static Transform Node(Component parent, string name)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent.transform, false);
            return go.transform;
        }

        private static T Set<T>(T o, string field, object value)
        {
            // The field is found on the runtime type of o, not on T, so private fields of the
            // concrete class are reachable. Returning o lets calls nest, as in Set(Set(x, "_a",
            // 1), "_b", 2). The boxed value must match the field's type, so an int literal only
            // fits an int field.
            AccessTools.Field(o.GetType(), field).SetValue(o, value);
            return o;
        }

        /// <summary>
        /// Returns the boxed field value; callers cast it or compare it through Assert.Equal's
        /// object overload.
        /// </summary>
        private static object Get(object o, string field) => AccessTools.Field(o.GetType(), field).GetValue(o);

        private static Weapon WeaponOf(Character p) => p.playerComponents.inventory.weapon.current;

        private static T NewAction<T>(Component parent, string name, Action.Type type, string motion = "Motion") where T : Action
        {
            // The action gets exactly one Motion, a child of the action, with its back-reference
            // set; tests reach it as motions[0]. The motion's object name defaults to Motion, but
            // a test can pass another, such as Charging.
            T action = Child<T>(parent, name);
            action.type = type;
            Motion m = Child<Motion>(action, motion);
            m.action = action;
            action.motions = new[] { m };
            return action;
        }

        /// <summary>A skill slot of the held weapon: a SkillInfo with its Action and cooldown.</summary>
        private static Action Skill(Character p, string key, CooldownSerializer.Type type, float seconds)
        {
            Weapon w = WeaponOf(p);
            Action action = NewAction<Action>(w, key, Action.Type.Skill);
            // The SkillInfo shares the action's object, so the skill key and its action can be
            // found from each other.
            SkillInfo info = action.gameObject.AddComponent<SkillInfo>();
            info.key = key;
            // _cooldownTime is private, so it is written by reflection on a fresh serializer. With
            // 10f, for example, the Predator test starts at a ten-second cooldown and expects 7
            // left after a kill.
            action.cooldown = Set(new CooldownSerializer { type = type }, "_cooldownTime", seconds);
            // Registering the info on the held weapon's current skills is what makes the action
            // count as a skill slot of that weapon.
            w.currentSkills.Add(info);
            return action;
        }

        /// <summary>A gauge whose maximum is set before its Awake, on an object of the given name.</summary>
        private static ValueGauge Gauge(string name, float max)
        {
            var go = new GameObject(name);
            // Components added to an inactive object do not get Awake until the object is
            // activated. The maximum set in between is therefore what Awake sees, so renaming the
            // object lets the tests check how the plug-in rewrites a gauge, for example 150 to 200
            // for Wizard_4.
            go.SetActive(false);
            ValueGauge gauge = go.AddComponent<ValueGauge>();
            gauge.maxValue = max;
            go.SetActive(true);
            return gauge;
        }

        private static Damage Hit(Character attacker, double amount, Damage.MotionType motion = Damage.MotionType.Basic, string key = "")
        {
            // Always physical melee damage; only the motion type and the attack key vary. The key
            // defaults to empty.
            return new Damage(attacker, amount, Damage.Attribute.Physical, Damage.AttackType.Melee, motion, key);
        }

        private static Character BurningMonster()
        {
            Character monster = Game.NewMonster(health: 1000);
            // Burn is applied with a null source, so it is on the monster before any player
            // attack.
            monster.status.Apply(null, new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Burn));
            return monster;
        }

        /// <summary>How many of n runs of the operation stun the target.</summary>
        private static int Stuns(ApplyStatus op, Character owner, Character target, int n)
        {
            // Stun is removed before every run so each run counts on its own. The count over n
            // runs then reflects the stun chance: the tests treat 150 or more out of 1000 as
            // raised and fewer as plain.
            int stuns = 0;
            for (int i = 0; i < n; i++)
            {
                target.status.Remove(CharacterStatus.Kind.Stun);
                op.Run(owner, target);
                if (target.status.IsApplying(CharacterStatus.Kind.Stun)) stuns++;
            }
            return stuns;
        }

        private static ApplyStatus Quake()
        {
            ApplyStatus quake = Child<ApplyStatus>(null, "Quake");
            // A stun operation whose private _chance is 10; the Minotaurus tests read this field
            // afterwards to see whether it was rewritten.
            return Set(Set(quake, "_status", new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Stun)), "_chance", 10);
        }

        /// <summary>
        /// _runSpeed is private and read back as a float, so the tests can see whether a charge
        /// motion was sped up.
        /// </summary>
        private static float RunSpeed(Motion m) => (float)Get(m, "_runSpeed");

        /// <summary>An operation that counts its runs and holds an action (as a bite holds its hit).</summary>
        private sealed class ActionOp : CharacterOperation
        {
            /// <summary>
            /// Set only by the Werewolf test, where the bite carries its follow-up action.
            /// </summary>
            public Action action;

            /// <summary>
            /// Incremented by Run, so tests can count exactly how many times an operation list ran
            /// this operation.
            /// </summary>
            public int runs;

            public override void Run(Character owner) { runs++; }
        }

        // ---------------- jobs ----------------

        [Fact]
        public void J58_MinotaurusKeepsGaugeStompsOnGroundAndRampageRaisesStunAndAttack()
        {
            // Minotaurus_3 gets the rampage changes, while Minotaurus_2 in OtherSkullsAreLeftAlone
            // is expected to get none.
            Character player = Game.NewPlayer("Minotaurus_3");
            Level(player);
            var passive = new MinotaurusPassive();
            player.ability.Add(passive);
            // Two stacks are written directly; after UpdateTime(10f) and StopRecodingAttacks the
            // test expects them still shown as 2 instead of lapsing.
            Set(passive, "_stacks", 2);
            passive.UpdateTime(10f);
            passive.StopRecodingAttacks();
            Assert.Equal(2, passive.iconStacks);

            Action ground = NewAction<Action>(player, "Stomp_PowerStomp", Action.Type.AttackSkill);
            // An AirAndGroundConstraint is put into the action's private constraint list; after
            // time runs, the assertion expects that list to be empty.
            Set(Get(ground, "_constraints"), "_components", new Constraint[] { ground.gameObject.AddComponent<AirAndGroundConstraint>() });
            Action stomp = NewAction<Action>(player, "PowerStomp", Action.Type.Stomp);
            player.actions.AddRange(new[] { ground, stomp });
            // The checks that follow are made only after time has run, not right after the objects
            // are created.
            Game.Run(1.1f);
            Assert.Empty(((Constraint.Subcomponents)Get(ground, "_constraints")).components);

            stomp.TryStart();
            // Ending the stomp's motion by hand, rather than waiting for it, is what the test
            // expects to open the rampage window.
            stomp.motions[0].EndBehaviour();
            // A final physical attack damage of 1.2 means a 20 percent rise during the rampage.
            Assert.Equal(1.2, player.stat.GetFinal(Stat.Kind.PhysicalAttackDamage), 6);
            ApplyStatus quake = Quake();
            Assert.InRange(Stuns(quake, player, Game.NewMonster(), 1000), 150, 1000);
            // The stun rate is higher while _chance still reads 10, so the higher rate must come
            // from somewhere other than a rewritten field.
            Assert.Equal(10, Get(quake, "_chance"));
        }

        [Fact]
        public void J59_PredatorTakesLessDamageWhileCastingAndAKillRefundsCooldown()
        {
            Character player = Game.NewPlayer("Predator");
            Action skill = Skill(player, "Hunt", CooldownSerializer.Type.Simple, 10f);
            // Time is run once before the start and once after, so the reduction is checked while
            // the skill is in use.
            Game.Run(0.1f);
            Assert.True(skill.TryStart());
            Game.Run(0.1f);
            // Taking damage of 0.7 means damage taken is cut by 30 percent while the skill is
            // cast.
            Assert.Equal(0.7, player.stat.GetFinal(Stat.Kind.TakingDamage), 5);

            Damage kill = Hit(player, 100, Damage.MotionType.Skill);
            // A 100-point skill hit on a 10-health monster kills it; the cooldown drops from 10 to
            // 7, so the kill refunds 3 seconds.
            player.TryAttackCharacter(Game.TargetOf(Game.NewMonster(health: 10)), ref kill);
            Assert.Equal(7f, skill.cooldown.time.remainTime, 3);
        }

        [Fact]
        public void J60_PrisonerChestDropsASecondScrollOfAnotherSeriesAtTheSameGrade()
        {
            Character player = Game.NewPlayer("Prisoner_2");
            // A Map object exists before the drop runs.
            Child<Map>(null, "Map");
            // Both series have three grades, so the chest at grade 1 has a match in series B.
            PrisonerSkillInfosByGrade a = Series(player, "A", 3), b = Series(player, "B", 3);
            PrisonerSkillScroll prefab = Child<PrisonerSkillScroll>(null, "Scroll");
            OpenChest(player, a, 1, prefab);

            // The prefab is itself a live PrisonerSkillScroll in the scene, so it is filtered out
            // of the search.
            PrisonerSkillScroll[] dropped = Object.FindObjectsOfType<PrisonerSkillScroll>().Where(s => s != prefab).ToArray();
            Assert.Equal(2, dropped.Length);
            // One drop repeats the chest's own scroll; the other comes from series B at the same
            // index, grade 1.
            Assert.Contains(dropped, s => s.skills == a && s.skillInfo == a.skillInfos[1]);
            Assert.Contains(dropped, s => s.skills == b && s.skillInfo == b.skillInfos[1]);
            // The series are ScriptableObject instances with no GameObject, so they are destroyed
            // explicitly when the test ends.
            Object.DestroyImmediate(a);
            Object.DestroyImmediate(b);
        }

        private static PrisonerSkillInfosByGrade Series(Component holder, string key, int grades)
        {
            var series = ScriptableObject.CreateInstance<PrisonerSkillInfosByGrade>();
            series.key = key;
            // The list index is the grade: skill key+i, a child of holder, sits at index i.
            for (int i = 0; i < grades; i++) series.skillInfos.Add(Child<SkillInfo>(holder, key + i));
            return series;
        }

        private static void OpenChest(Character player, PrisonerSkillInfosByGrade series, int grade, PrisonerSkillScroll scroll)
        {
            PrisonerChest chest = Child<PrisonerChest>(null, "Chest");
            chest.weapon = WeaponOf(player);
            chest.skills = series;
            // grade must be below the series' count, or this indexing throws.
            chest.skillInfo = series.skillInfos[grade];
            // The drop operation reads its chest and scroll from private fields, so both are
            // written before Run.
            Set(Set(Child<DropScrollAndCells>(null, "Drop"), "_chest", chest), "_skillScroll", scroll).Run();
        }

        [Fact]
        public void J61_SageHasMana200NoTranscendenceCooldownAndABurnBonus()
        {
            ValueGauge mana = Gauge("Wizard_4", 150f);
            // A gauge on an object named Wizard_4 with a maximum of 150 is expected to start at
            // 200 maximum and full.
            Assert.Equal((200f, 200f), (mana.maxValue, mana.currentValue));

            Character player = Game.NewPlayer("Wizard_4");
            Level(player);
            Action transcendence = Skill(player, "Transcendence", CooldownSerializer.Type.Time, 60f);
            Assert.True(transcendence.TryStart());
            // The burning monster is made before time runs, so it exists when the player's hit is
            // checked.
            Character monster = BurningMonster();
            Game.Run(1.1f);
            // After 1.1 s the sixty-second Time cooldown is expected to have one stack and no
            // remaining time.
            Assert.Equal((1, 0f), (transcendence.cooldown.time.stacks, transcendence.cooldown.time.remainTime));

            Damage d = Hit(player, 10);
            player.TryAttackCharacter(Game.TargetOf(monster), ref d);
            // A hit of 10 on a burning target is expected to carry a percent multiplier of 1.2.
            Assert.Equal(1.2, d.percentMultiplier, 5);
        }

        [Fact]
        public void J62_SamuraiIlseomResetsOnFullMarksSwapGivesEnergyAndSwapSlashMarksFull()
        {
            Character player = Game.NewPlayer("Samurai_2");
            Weapon w = WeaponOf(player);
            Action ilseom = Skill(player, "IlSeom", CooldownSerializer.Type.Time, 12f);
            ilseom.TryStart();
            MarkInfo mark = ScriptableObject.CreateInstance<MarkInfo>();
            mark.maxStack = 3;
            var byMarks = new ModifyDamageByMarkCount();
            // Four percents cover 0 to 3 marks, one per count up to the mark's maximum of 3.
            Set(Set(Set(byMarks, "_mark", mark), "_key", "ilseom"), "_damagePercents", new[] { 1f, 1.2f, 1.5f, 2f });
            player.ability.Add(byMarks);
            Character monster = Game.NewMonster(health: 1000);
            monster.mark = monster.gameObject.AddComponent<Mark>();
            // The monster holds 3 stacks, the mark's maximum, which is what the reset needs;
            // IlseomCooldownStaysWhenTheMarksWereNotFull checks that 2 is not enough.
            monster.mark.AddStack(mark, 3);
            Damage d = Hit(player, 10, Damage.MotionType.Skill, "ilseom");
            player.TryAttackCharacter(Game.TargetOf(monster), ref d);
            // The twelve-second cooldown is expected to be left at 0.1.
            Assert.Equal(0.1f, ilseom.cooldown.time.remainTime, 3);

            ValueGauge energy = w.gameObject.AddComponent<ValueGauge>();
            energy.maxValue = 1000f;
            w.gauge = energy;
            // Starting a swap action is expected to give 200 energy to the weapon gauge.
            NewAction<Action>(w, "Swap", Action.Type.Swap).TryStart();
            Assert.Equal(200f, energy.currentValue);
            AddGaugeValue gain = Child<AddGaugeValue>(Node(w, "Skills"), "Gain");
            // An AddGaugeValue under a Skills node with amount 30 is expected to add 60 (200 to
            // 260), twice its own amount.
            Set(Set(gain, "_gaugeWithValue", energy), "_amount", 30f).Run();
            Assert.Equal(260f, energy.currentValue);

            // The sweep sits under an OperationRunner named SwapSlash and its hit is marked as a
            // swap.
            SweepAttack sweep = Child<SweepAttack>(Child<OperationRunner>(null, "SwapSlash"), "Sweep");
            Set(sweep.hitInfo, "_motionType", Damage.MotionType.Swap);
            AddMarkStack slashMark = Set(Set(Child<AddMarkStack>(sweep, "Mark"), "_mark", mark), "_count", 0.5f);
            // The three stacks added earlier are cleared, so the count starts from zero.
            monster.mark.ClearStack(mark);
            slashMark.Run(monster);
            // Running the mark operation once with count 0.5 is expected to leave one whole stack.
            Assert.Equal(1f, monster.mark.GetStack(mark));
        }

        [Fact]
        public void J64_SpartanMovesWhileGuardingAndAGuardGivesSpeedAndTheJustGuardVariant()
        {
            Character player = Game.NewPlayer("Spartan_2");
            Weapon w = WeaponOf(player);
            ChangeActionComponent guardVariant = Child<ChangeActionComponent>(w, "Guard_Change");
            ChangeActionComponent justVariant = Child<ChangeActionComponent>(w, "JustGuard_Change");
            guardVariant.ability = new StatBonus(new Stat.Values());
            justVariant.ability = new StatBonus(new Stat.Values());
            // Only the guard variant's ability is attached at first, so the swap to the just-guard
            // variant can be seen below.
            player.ability.Add(guardVariant.ability);

            var go = new GameObject("Guard");
            // The object stays inactive until blockMovement is set, so the action's start-up code
            // sees the guard motion as built. The assertion then expects blockMovement cleared.
            go.SetActive(false);
            go.transform.SetParent(w.transform, false);
            GuardChainAction guard = go.AddComponent<GuardChainAction>();
            guard.type = Action.Type.Guard;
            Motion motion = Child<Motion>(guard, "GuardMotion");
            motion.blockMovement = true;
            guard.motions = new[] { motion };
            go.SetActive(true);
            Assert.False(motion.blockMovement);

            Damage d = Hit(Game.NewMonster(), 10);
            // OnTakeDamage returning true means the hit was guarded.
            Assert.True(guard.OnTakeDamage(ref d));
            Assert.Equal(1.5, player.stat.GetFinal(Stat.Kind.MovementSpeed), 6);
            // One guard is expected to raise both movement speed and physical attack damage to
            // 1.5.
            Assert.Equal(1.5, player.stat.GetFinal(Stat.Kind.PhysicalAttackDamage), 6);
            Assert.True(player.ability.Contains(justVariant.ability));
            Assert.False(player.ability.Contains(guardVariant.ability));
        }

        [Fact]
        public void J65_SkeletonSpearDashesFartherHitsHarderKeepsItsBuffLongerAndStaysInvulnerable()
        {
            Character player = Game.NewPlayer("Skeleton_Spear_4");
            Weapon w = WeaponOf(player);
            w.gauge = w.gameObject.AddComponent<ValueGauge>();
            ModifyDamage dashBuff = Set(new ModifyDamage(), "_damagePercent", 1.3f);
            dashBuff.duration = 0.5f;
            AbilityComponent buffComponent = Child<AbilityComponent>(w, "DashBuff");
            buffComponent.ability = dashBuff;
            // The attacher reads its private _abilityComponent, which points at the dash buff with
            // its 1.3 damage percent and 0.5 s duration.
            Set(buffComponent.gameObject.AddComponent<AbilityAttacher>(), "_abilityComponent", buffComponent);
            Game.Run(1.1f);
            // After 1.1 s: dash distance 1.5, the buff's duration stretched from 0.5 to 2, and the
            // weapon gauge's multiplier total at 2.0.
            Assert.Equal(1.5, player.stat.GetFinal(Stat.Kind.DashDistance), 6);
            Assert.Equal(2f, dashBuff.duration);
            Assert.Equal(2.0, ((ValueGauge)w.gauge).multiplier.total, 6);
            Damage dash = Hit(player, 10, Damage.MotionType.Dash);
            player.TryAttackCharacter(Game.TargetOf(Game.NewMonster(health: 1000)), ref dash);
            // A dash-motion hit is expected to carry a multiplier of 2.0.
            Assert.Equal(2.0, dash.multiplier, 6);

            // While the endless-rush buff (+2.5 evasion) is on, the dash still takes the branch
            // without it, which keeps the invulnerability.
            var rush = new StatBonus(new Stat.Values(new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.EvasionChance, 2.5)));
            AbilityComponent rushComponent = Child<AbilityComponent>(w, "EndlessRush");
            rushComponent.ability = rush;
            // The rush ability is attached to the player, so ByAbility would otherwise choose the
            // attached branch.
            player.ability.Add(rush);
            ByAbility byRush = Set(Child<ByAbility>(w, "ByRush"), "_ability", rushComponent);
            ActionOp onAttached = Child<ActionOp>(Child<OperationInfos>(byRush, "OnAttached"), "Op");
            ActionOp onDetached = Child<ActionOp>(Child<OperationInfos>(byRush, "OnDetached"), "Op");
            // Each operation's parent object holds the OperationInfos created on the two lines
            // above; these become ByAbility's two branches.
            Set(Set(byRush, "_onAttached", onAttached.transform.parent.GetComponent<OperationInfos>()), "_onDetached", onDetached.transform.parent.GetComponent<OperationInfos>());
            byRush.Run(player);
            // The attached branch never runs and the detached branch runs once.
            Assert.Equal((0, 1), (onAttached.runs, onDetached.runs));
        }

        [Fact]
        public void J66_ThiefDropsMoreGoldMoreOftenAndItsWalletAddsDamagePerGoldSpent()
        {
            Character player = Game.NewPlayer("Thief_3");
            Character monster = Game.NewMonster(health: 1000);
            SpawnThiefGoldAtTarget gold = Child<SpawnThiefGoldAtTarget>(null, "Gold");
            // With amount 2, count 1 and possibility 10, running the spawn is expected to double
            // the amount and possibility fields to 4 and 20.
            Set(Set(Set(gold, "_amount", 2), "_count", 1), "_possibility", 10).Run(player, monster);
            Assert.Equal((4, 20), ((int)Get(gold, "_amount"), (int)Get(gold, "_possibility")));

            // Gold spent is shared game data, so it is set back to 0 before the assertion and is
            // cleared even if the assertion fails.
            GameData.Currency.gold.outcome = 4500;
            Game.Run(1.1f);
            Damage d = Hit(player, 10);
            player.TryAttackCharacter(Game.TargetOf(monster), ref d);
            GameData.Currency.gold.outcome = 0;
            // With 4500 gold spent, a hit is expected to carry a percent multiplier of 1.02.
            Assert.Equal(1.02, d.percentMultiplier, 6);
        }

        [Fact]
        public void J67_ThorThundersOnTheSecondHitAndHasItsGaugeCapsAndIncome()
        {
            ValueGauge viking = Gauge("Thor_2", 6f);
            // A Thor_2 gauge built with a maximum of 6 is expected to start at 9 and full; Thor_4
            // goes to 12.
            Assert.Equal((9f, 9f), (viking.maxValue, viking.currentValue));
            ValueGauge power = Gauge("Thor_4", 6f);
            Assert.Equal(12f, power.maxValue);

            Character player = Game.NewPlayer("Thor_4");
            TorrPassive passive = Set(Set(new TorrPassive(), "_gauge", power), "_income", 2);
            player.ability.Add(passive);
            // Adding the passive is expected to double its private income from 2 to 4.
            Assert.Equal(4, Get(passive, "_income"));
            power.Set(0f);
            Set(Set(Child<AddGaugeValue>(null, "SwapGain"), "_gaugeWithValue", power), "_amount", 2f).Run();
            // From an empty gauge, an AddGaugeValue of 2 is expected to leave 4, again twice the
            // amount.
            Assert.Equal(4f, power.currentValue);

            ComboAction combo = Child<ComboAction>(WeaponOf(player), "Attack");
            combo.type = Action.Type.NormalAttack;
            combo.motions = Enumerable.Range(0, 4).Select(i => Child<Motion>(combo, "Hit" + i)).ToArray();
            // The gate reads the power gauge, which holds 4 at this point, and decides whether its
            // thunder operations run.
            HasGauge gate = Set(Child<HasGauge>(combo, "Operation"), "_gauge", power);
            ActionOp thunder = Child<ActionOp>(Child<OperationInfos>(gate, "Thunder"), "Strike");
            Set(gate, "_operations", thunder.transform.parent.GetComponent<OperationInfos>());
            combo.TryStart();
            // The first hit of the combo runs no thunder; the second runs it exactly once.
            Assert.Equal(0, thunder.runs);
            combo.TryStart();
            Assert.Equal(1, thunder.runs);
        }

        [Fact]
        public void J68_WarriorTakesHalfDamageAndChargesFourTimesFaster()
        {
            Character player = Game.NewPlayer("Warrior");
            Level(player);
            Motion charging = NewAction<Action>(WeaponOf(player), "Charge", Action.Type.Skill, "Charging").motions[0];
            // The motion is driven directly through DoMotion, and time is run before the checks.
            player.DoMotion(charging);
            Game.Run(0.1f);
            Assert.Equal(0.5, player.stat.GetFinal(Stat.Kind.TakingDamage), 6);
            // While charging, damage taken is halved and the motion runs at four times speed.
            Assert.Equal(4f, RunSpeed(charging));

            charging.EndBehaviour();
            Game.Run(0.1f);
            // Once the motion ends, damage taken is back to 1.0.
            Assert.Equal(1.0, player.stat.GetFinal(Stat.Kind.TakingDamage), 6);
        }

        [Fact]
        public void J69_WerewolfPredationIsPhysicalHealsOnKillAndBitesAtStart()
        {
            Character player = Game.NewPlayer("WereWolf_4");
            Weapon w = WeaponOf(player);
            SweepAttack sweep = Child<SweepAttack>(w, "Predation");
            // The hit's key is Predation and its attribute is set to Magic before running, so the
            // test can see it turned back to Physical.
            Set(Set(sweep.hitInfo, "_key", "Predation"), "_attribute", Damage.Attribute.Magic);
            sweep.Run(player);
            Assert.Equal(Damage.Attribute.Physical, sweep.hitInfo.attribute);

            OnKilledComponent onKilled = Set(Child<OnKilledComponent>(w, "OnKilled"), "_trigger", Set(new OnKilled(), "_attackKey", "Predation"));
            ActionOp bite = Child<ActionOp>(w, "Tear");
            bite.action = NewAction<Action>(w, "FollowingHit", Action.Type.Skill);
            // On a kill whose attack key is Predation, the trigger runs a heal and then the bite.
            var predation = new OperationByTrigger { operations = new CharacterOperation[] { Child<Heal>(w, "Heal"), bite } };
            Set(predation, "_trigger", onKilled);
            Child<AbilityComponent>(w, "PredationKill").ability = predation;
            player.ability.Add(predation);
            // Starting the Predation action is expected to run the bite once at the start.
            Assert.True(NewAction<SimpleAction>(w, "Predation", Action.Type.Skill).TryStart());
            Assert.Equal(1, bite.runs);

            // Health is set to 50 first, so the kill's healing can be read as a difference.
            player.health.SetCurrentHealth(50);
            Damage kill = Hit(player, 100, Damage.MotionType.Skill, "Predation");
            player.TryAttackCharacter(Game.TargetOf(Game.NewMonster(health: 10)), ref kill);
            // The kill is expected to heal 5, from 50 to 55; the bite count stays at 1, so the
            // kill does not run the bite again.
            Assert.Equal(55, player.health.currentHealth, 6);
            Assert.Equal(1, bite.runs);
        }

        [Fact]
        public void J70_ArchLichSoulLootingGivesOnePercentPerStackUpTo50AndAHitTakesOneStack()
        {
            Character player = Game.NewPlayer("ArchLich");
            var looting = new ArchlichSoulLootingPassive();
            player.ability.Add(looting);
            Assert.Equal(50, Get(looting, "_maxStack"));
            // Forty stacks are written directly, under the expected maximum of 50.
            Set(looting, "_stacks", 40);
            Damage d = Hit(Game.NewMonster(), 5);
            // Taking a hit of 5 is expected to remove one stack, 40 to 39, so magic attack is 1 +
            // 0.01 × 39 = 1.39.
            player.health.TakeDamage(ref d);
            Assert.Equal(39, looting.iconStacks);
            Assert.Equal(1.39, player.stat.GetFinal(Stat.Kind.MagicAttackDamage), 6);
        }

        [Fact]
        public void J74_BerserkerUpAttackPaysHalfItsHealthForHalfDamageTaken()
        {
            Character player = Game.NewPlayer("Berserker");
            PlayerInput input = player.gameObject.AddComponent<PlayerInput>();
            // The game's own 5 s attack-speed buff, which the pact keeps up for 30 s.
            var rage = new StatBonus(new Stat.Values(new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.BasicAttackSpeed, 0.5)));
            rage.duration = 5f;
            // The buff gets a default icon sprite built from a blank 32×32 texture.
            rage.defaultIcon = Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), Vector2.zero);
            Child<AbilityComponent>(WeaponOf(player), "Rage").ability = rage;
            // One short frame runs before the input is set, so the press that follows is seen as
            // new.
            Game.Run(0.05f);
            input.direction = new Vector2(0f, 1f);
            input.attack.SetPressed(true);
            Game.Run(0.05f);
            // An up attack is expected to leave the player at 50 health.
            Assert.Equal(50, player.health.currentHealth, 6);

            // 40 s cooldown: a second press pays nothing.
            input.attack.SetPressed(false);
            Game.Run(0.05f);
            input.attack.SetPressed(true);
            Game.Run(20f);
            // About 20 s after the first press, health is still 50; damage taken is halved and
            // attack speed 1.5, though the buff's own duration is 5 s.
            Assert.Equal(50, player.health.currentHealth, 6);
            Assert.Equal((0.5, 1.5), (player.stat.GetFinal(Stat.Kind.TakingDamage), player.stat.GetFinal(Stat.Kind.BasicAttackSpeed)));
            Game.Run(11f);
            // After 11 s more, about 31 s after the press and past the 30 s window, both stats are
            // back at 1.0.
            Assert.Equal((1.0, 1.0), (player.stat.GetFinal(Stat.Kind.TakingDamage), player.stat.GetFinal(Stat.Kind.BasicAttackSpeed)));
        }

        // ---------------- rules and branches ----------------

        [Fact]
        public void MinotaurusRampageWindowEndsAfterTenSeconds()
        {
            Character player = Game.NewPlayer("Minotaurus_3");
            Level(player);
            Action stomp = NewAction<Action>(player, "PowerStomp", Action.Type.Stomp);
            player.actions.Add(stomp);
            Game.Run(1.1f);
            stomp.TryStart();
            stomp.motions[0].EndBehaviour();
            // Running 10.5 s after the stomp takes the rampage past its ten seconds.
            Game.Run(10.5f);
            Assert.Equal(1.0, player.stat.GetFinal(Stat.Kind.PhysicalAttackDamage), 6);
            // Once the window has closed, the stun count over 1000 runs must stay under 150.
            Assert.InRange(Stuns(Quake(), player, Game.NewMonster(), 1000), 0, 149);
        }

        [Fact]
        public void OtherSkullsAreLeftAlone()
        {
            // Minotaurus_2 runs every trigger the upgraded skulls react to; each assertion expects
            // the plain value.
            Character player = Game.NewPlayer("Minotaurus_2");
            Level(player);
            Action stomp = NewAction<Action>(player, "PowerStomp", Action.Type.Stomp);
            player.actions.Add(stomp);
            Motion charging = NewAction<Action>(WeaponOf(player), "Charge", Action.Type.Skill, "Charging").motions[0];
            Game.Run(1.1f);
            stomp.TryStart();
            stomp.motions[0].EndBehaviour();
            player.DoMotion(charging);
            Game.Run(0.1f);
            Assert.Equal(1.0, player.stat.GetFinal(Stat.Kind.PhysicalAttackDamage), 6);
            Assert.Equal(1.0, player.stat.GetFinal(Stat.Kind.TakingDamage), 6);
            Assert.Equal(1f, RunSpeed(charging));

            SpawnThiefGoldAtTarget gold = Child<SpawnThiefGoldAtTarget>(null, "Gold");
            Set(Set(Set(gold, "_amount", 2), "_count", 1), "_possibility", 10).Run(player, Game.NewMonster());
            Assert.Equal((2, 10), ((int)Get(gold, "_amount"), (int)Get(gold, "_possibility")));
            SweepAttack sweep = Child<SweepAttack>(WeaponOf(player), "Predation");
            Set(Set(sweep.hitInfo, "_key", "Predation"), "_attribute", Damage.Attribute.Magic);
            sweep.Run(player);
            Assert.Equal(Damage.Attribute.Magic, sweep.hitInfo.attribute);
            // The gauge name only starts with Wizard_4, and its maximum is expected to stay at
            // 100.
            Assert.Equal(100f, Gauge("Wizard_4_Polymorph", 100f).maxValue);
            TorrPassive passive = Set(Set(new TorrPassive(), "_gauge", Gauge("Thor_3", 12f)), "_income", 2);
            player.ability.Add(passive);
            Assert.Equal(2, Get(passive, "_income"));
        }

        [Fact]
        public void PredatorReductionLapsesOnceTheSkillEnds()
        {
            Character player = Game.NewPlayer("Predator_2");
            Action skill = Skill(player, "Hunt", CooldownSerializer.Type.Simple, 10f);
            Game.Run(0.1f);
            skill.TryStart();
            Game.Run(0.1f);
            skill.motions[0].EndBehaviour();
            // Half a second after the motion ends, damage taken is expected back at 1.0.
            Game.Run(0.5f);
            Assert.Equal(1.0, player.stat.GetFinal(Stat.Kind.TakingDamage), 6);
        }

        [Fact]
        public void PrisonerChestDropsOneScrollWhenNoOtherSeriesReachesTheGrade()
        {
            Character player = Game.NewPlayer("Prisoner_2");
            Child<Map>(null, "Map");
            // Series B has only grade 0, so it has nothing at the chest's grade 2 and only one
            // scroll drops.
            PrisonerSkillInfosByGrade a = Series(player, "A", 3), b = Series(player, "B", 1);
            PrisonerSkillScroll prefab = Child<PrisonerSkillScroll>(null, "Scroll");
            OpenChest(player, a, 2, prefab);
            Assert.Single(Object.FindObjectsOfType<PrisonerSkillScroll>(), s => s != prefab);
            Object.DestroyImmediate(a);
            Object.DestroyImmediate(b);
        }

        [Fact]
        public void IlseomCooldownStaysWhenTheMarksWereNotFull()
        {
            Character player = Game.NewPlayer("Samurai");
            Action ilseom = Skill(player, "IlSeom", CooldownSerializer.Type.Time, 12f);
            ilseom.TryStart();
            MarkInfo mark = ScriptableObject.CreateInstance<MarkInfo>();
            mark.maxStack = 3;
            player.ability.Add(Set(Set(new ModifyDamageByMarkCount(), "_mark", mark), "_key", "ilseom"));
            Character monster = Game.NewMonster(health: 1000);
            monster.mark = monster.gameObject.AddComponent<Mark>();
            // Two of three marks: the hit must leave the full 12 s cooldown.
            monster.mark.AddStack(mark, 2);
            Damage d = Hit(player, 10, Damage.MotionType.Skill, "ilseom");
            player.TryAttackCharacter(Game.TargetOf(monster), ref d);
            Assert.Equal(12f, ilseom.cooldown.time.remainTime, 3);
        }

        [Fact]
        public void SoulLootingStacksAreKeptForTheRunWhenThePassiveStartsAgain()
        {
            // The seed is saved and put back before the assertion, so it is restored even if the
            // assertion fails.
            int seed = GameData.Save.instance.randomSeed;
            GameData.Save.instance.randomSeed = 58174;
            var looting = new ArchlichSoulLootingPassive();
            Game.NewPlayer("ArchLich").ability.Add(looting);
            // Stacks are written on the first passive; the second passive, on a new player, is
            // expected to start with the same 12.
            Set(looting, "_stacks", 12);
            Game.Run(1.1f);
            var again = new ArchlichSoulLootingPassive();
            Game.NewPlayer("ArchLich").ability.Add(again);
            GameData.Save.instance.randomSeed = seed;
            Assert.Equal(12, again.iconStacks);
        }

        [Fact]
        public void SpartanJustGuardBrutalBlowKillsUnder20PercentAndCleaveSwingsTwice()
        {
            Character player = Game.NewPlayer("Spartan_3");
            Weapon w = WeaponOf(player);
            Action brutal = NewAction<Action>(w, "JustGuard_BrutalBlow", Action.Type.Skill);
            HealthFilter filter = Set(Child<HealthFilter>(brutal, "Filter"), "_value", 10f);
            ReduceCooldownTime refresh = Set(Child<ReduceCooldownTime>(brutal, "Refresh"), "_amount", 1f);
            brutal.TryStart();
            // Starting the action is expected to rewrite the filter's value from 10 to 20 and the
            // refresh amount from 1 to 0.
            Assert.Equal((20f, 0f), ((float)Get(filter, "_value"), (float)Get(refresh, "_amount")));

            Action cleave = NewAction<Action>(w, "JustGuard_Cleave", Action.Type.Skill);
            int swings = 0;
            // Counting motion starts shows how many swings happen within 0.6 s.
            cleave.motions[0].onStart += () => swings++;
            cleave.TryStart();
            Game.Run(0.6f);
            Assert.Equal(2, swings);
        }

        [Fact]
        public void Slip_WarriorChargeSpeedIsPutBackSoTheNextChargeIsNotBoostedTwice()
        {
            Character player = Game.NewPlayer("Warrior_2");
            Level(player);
            Motion charging = NewAction<Action>(WeaponOf(player), "Charge", Action.Type.Skill, "Charging").motions[0];
            player.DoMotion(charging);
            Game.Run(0.1f);
            charging.EndBehaviour();
            Game.Run(0.1f);
            // After the charge ends, the run speed goes back to 1, so the next charge is 4 and not
            // 16 from a second multiplication by 4.
            Assert.Equal(1f, RunSpeed(charging));
            player.DoMotion(charging);
            Game.Run(0.1f);
            Assert.Equal(4f, RunSpeed(charging));
        }

        [Fact]
        public void Slip_SageBurnBonusReachesANewPlayerFirstSeenInTheCallback()
        {
            Character first = Game.NewPlayer("Wizard_2");
            Game.Run(1.1f);
            // The second player is created only after time has run for the first, so the burn
            // bonus must reach a player added later.
            Character second = Game.NewPlayer("Wizard_4");
            Character monster = BurningMonster();
            Damage d = Hit(first, 10);
            first.TryAttackCharacter(Game.TargetOf(monster), ref d);
            // Only the second player's hit is checked; the first hit's damage is overwritten.
            d = Hit(second, 10);
            second.TryAttackCharacter(Game.TargetOf(monster), ref d);
            Assert.Equal(1.2, d.percentMultiplier, 5);
        }
    }
}
