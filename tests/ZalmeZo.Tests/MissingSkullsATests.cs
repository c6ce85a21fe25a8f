/*
 * Tests skull reworks for Mummy, KingArthur, ArchLich and RockStar by giving the player a weapon
 * of that name and hanging game components under it. Private fields are set through AccessTools
 * reflection, the components are run, and the tests assert on hit counts, weighted draws, the
 * chosen finish motion, cooldown state and gauge values. LaserHits builds the same beam for any
 * weapon, so the Mummy's three hits can be compared with the single hit another skull still gets.
 */
using Characters;
using Characters.Abilities.Weapons.RockStar;
using Characters.Actions;
using Characters.Cooldowns;
using Characters.Gear.Weapons;
using Characters.Gear.Weapons.Gauges;
using Characters.Operations;
using Characters.Operations.Attack;
using Characters.Operations.Decorator;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Action = Characters.Actions.Action;

namespace ZalmeZo.Tests
{
    [Collection("plugin")]
    public class MissingSkullsATests
    {
        public MissingSkullsATests() { Game.Clear(); }

        /// <summary>
        /// Records only how many times Run was called, so the choices of a weighted draw can be
        /// counted.
        /// </summary>
        public sealed class CountOp : CharacterOperation
        {
            public int runs;

            public override void Run(Character owner) { runs++; }
        }

        /// <summary>
        /// AccessTools.Field returns null for an unknown name, so a wrong field name fails here
        /// with a NullReferenceException rather than a clear message.
        /// </summary>
        private static void Set(object o, string field, object value) => AccessTools.Field(o.GetType(), field).SetValue(o, value);

        private static object Get(object o, string field) => AccessTools.Field(o.GetType(), field).GetValue(o);

        private static Weapon WeaponOf(Character p) => p.playerComponents.inventory.weapon.current;

        private static GameObject Child(Component parent, string name, bool active = true)
        {
            var go = new GameObject(name);
            go.SetActive(active);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        // A laser gun under the player's weapon whose beam (radius 5) covers a row of three
        // monsters but hits at most one; returns how many it reaches.
        private static int LaserHits(Character player)
        {
            // Monsters at x = 1, 2 and 3 all lie inside the radius-5 circle, so the hit cap, not
            // the range, decides the count.
            for (int i = 1; i <= 3; i++) Game.NewMonster("M" + i).transform.position = new Vector3(i, 0f, 0f);
            // Built inactive so the collider, hit cap and filter are in place before the
            // components wake on activation.
            GameObject go = Child(WeaponOf(player), "LaserGun", false);
            CircleCollider2D beam = go.AddComponent<CircleCollider2D>();
            beam.radius = 5f;
            SweepAttack sweep = go.AddComponent<SweepAttack>();
            object detector = Get(sweep, "_collisionDetector");
            Set(detector, "_collider", beam);
            Set(detector, "_maxHits", 1);
            // A layer mask of 1 selects layer 0 only.
            Set(detector, "_filter", new ContactFilter2D { layerMask = 1 });
            go.SetActive(true);
            int hits = 0;
            sweep.onHit += (Target t, ref Damage d) => hits++;
            sweep.Run(player);
            StandIn.Step();
            return hits;
        }

        [Fact]
        public void J72_MummyLaserPiercesTheRowAndGunsDropWithEqualWeight()
        {
            Character player = Game.NewPlayer("Mummy");
            // All three monsters are reached despite the detector's cap of one.
            Assert.Equal(3, LaserHits(player));

            // Two guns weighted 1 and 99: drawn evenly, the first comes about half the time.
            GameObject drops = Child(WeaponOf(player), "GunDrop");
            var guns = new OperationWithWeight[2];
            var ops = new CountOp[2];
            for (int i = 0; i < 2; i++)
            {
                GameObject g = Child(drops.transform, "Gun" + i);
                guns[i] = g.AddComponent<OperationWithWeight>();
                ops[i] = g.AddComponent<CountOp>();
                Set(guns[i], "_weight", i == 0 ? 1f : 99f);
                Set(guns[i], "_operation", ops[i]);
            }
            var set = new OperationWithWeight.Subcomponents();
            Set(set, "_components", guns);
            for (int i = 0; i < 200; i++) set.RunWeightedRandom(player);
            // Each of the 200 draws runs exactly one operation.
            Assert.Equal(200, ops[0].runs + ops[1].runs);
            // With even odds the first gun expects 100 runs with a standard deviation of about
            // 7.1, so 60 to 140 is close to six deviations each way. Drawn by weight, 1 of 100, it
            // would expect about 2.
            Assert.InRange(ops[0].runs, 60, 140);
        }

        [Fact]
        public void LaserOfAnotherWeaponStillStopsAtOne()
        {
            // Skul keeps the one-hit cap.
            Assert.Equal(1, LaserHits(Game.NewPlayer("Skul")));
        }

        [Fact]
        public void J55_SwordOfFateTapPlaysTheChargedFinish()
        {
            Character player = Game.NewPlayer("KingArthur");
            GameObject go = Child(WeaponOf(player), "SwordOfFate_2", false);
            ChargeAction fate = go.AddComponent<ChargeAction>();
            Motion early = go.AddComponent<Motion>(), finish = go.AddComponent<Motion>();
            Set(fate, "_earlyFinish", early);
            Set(fate, "_finish", finish);
            // Activation comes after both motions are set, and from then on the early finish slot
            // holds the full finish motion.
            go.SetActive(true);
            Assert.Same(finish, Get(fate, "_earlyFinish"));
        }

        [Fact]
        public void J70_SealNeedsNoChargeAndKeepsAFixed40sCooldown()
        {
            Character player = Game.NewPlayer("ArchLich");
            GameObject go = Child(WeaponOf(player), "Seal");
            Action seal = go.AddComponent<Action>();
            seal.owner = player;
            seal.motions = new[] { go.AddComponent<Motion>() };
            // Charged from a gauge that is empty: the game would not let it start.
            seal.cooldown = new CooldownSerializer { type = CooldownSerializer.Type.Gauge };
            // A new Gauge is empty, so the gauge cooldown reports that the seal cannot be used.
            Set(seal.cooldown, "_gauge", new Characters.Cooldowns.Gauge());
            Assert.False(seal.canUse);

            // TryStart still succeeds and turns the cooldown into a time cooldown.
            Assert.True(seal.TryStart());
            Assert.Equal(CooldownSerializer.Type.Time, seal.cooldown.type);
            // A high cooldown speed runs the game's own cooldown out at once; the seal still waits.
            seal.cooldown.time.Update(100f);
            Assert.True(seal.canUse);
            Assert.False(seal.TryStart());
            // After a further second canUse reads false as well, and it turns true only 40 s
            // later.
            Game.Run(1.1f);
            Assert.False(seal.canUse);
            Game.Run(40f);
            Assert.True(seal.canUse);
        }

        [Fact]
        public void J71_BandCooldownIsAFixed40sAndStacksDecay20PerSecond()
        {
            Character player = Game.NewPlayer("RockStar");
            var passive = new RockStarPassive();
            ValueGauge gauge = Child(WeaponOf(player), "Gauge").AddComponent<ValueGauge>();
            Set(passive, "_gauge", gauge);
            var rock = (RockStarPassive.Instance)player.ability.Add(passive);
            // Adds 100 percentage points of skill cooldown speed, which the fixed 40 s ignores:
            // after 1 s about 39 s remain.
            player.stat.AttachValues(new Stat.Values(new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.SkillCooldownSpeed, 1.0)));

            // With playing set and 100 stacks, StopMusic leaves the gauge full instead of clearing
            // it.
            Assert.True(rock.CallBand());
            rock.playing = true;
            gauge.Set(100f);
            rock.StopMusic();
            Assert.Equal(100f, gauge.currentValue);

            Game.Run(1f);
            Assert.InRange(rock.bandRemainTime, 38.9f, 39.1f);
            // Stacks decay at 20 per second, so 100 falls to about 80 after one second.
            Assert.InRange(gauge.currentValue, 79.5f, 80.5f);
            Game.Run(4.1f);
            // Another 4.1 s would remove 82 from 80, and the gauge stops at 0 rather than going
            // below it.
            Assert.Equal(0f, gauge.currentValue);
        }
    }
}
