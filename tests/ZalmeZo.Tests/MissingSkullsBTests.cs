/*
 * Tests skull reworks for HighWarlock, Prisoner, the Skeleton Sword tiers and GhostRider by
 * building skills, attacks and abilities under the player's named weapon and setting their private
 * fields through AccessTools reflection. The tests then assert on motion types, kept abilities,
 * status chances, health and cooldowns. Hit sends one basic melee hit through TryAttackCharacter,
 * and the wound chance checks read _chance only after such a hit. The tier test repeats the
 * Skeleton Sword case for the second and third tiers to show which values change.
 */
using System.Collections.Generic;
using System.Linq;
using Characters;
using Characters.Abilities;
using Characters.Abilities.Weapons;
using Characters.Actions;
using Characters.Cooldowns;
using Characters.Gear.Weapons;
using Characters.Operations.Attack;
using Characters.Operations.Movement;
using Characters.Player;
using Characters.Projectiles;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Action = Characters.Actions.Action;
using ProjectileInstantAttack = Characters.Projectiles.Operations.InstantAttack;

namespace ZalmeZo.Tests
{
    /// <summary>
    /// Grouped with the other plugin tests so they do not run in parallel over the shared scene.
    /// </summary>
    [Collection("plugin")]
    public class MissingSkullsBTests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so Game.Clear runs before each one.
        /// </summary>
        public MissingSkullsBTests() { Game.Clear(); }

        private static void Set(object o, string field, object value) => AccessTools.Field(o.GetType(), field).SetValue(o, value);

        private static object Get(object o, string field) => AccessTools.Field(o.GetType(), field).GetValue(o);

        /// <summary>
        /// The true argument includes inactive weapons, so a skull not currently held is found too.
        /// First throws if no weapon has the name.
        /// </summary>
        private static Weapon WeaponOf(Character player, string name) =>
            player.GetComponentsInChildren<Weapon>(true).First(w => w.name == name);

        private static T NewChild<T>(Component parent, string name) where T : Component
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go.AddComponent<T>();
        }

        // A basic-attack wound at the vanilla 10%.
        private static ApplyStatusOnGaveDamage WoundOnHit()
        {
            var a = new ApplyStatusOnGaveDamage();
            Set(a, "_status", new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Wound));
            // Every wound test starts from 10, so any change after a hit comes from the held
            // skull.
            Set(a, "_chance", 10);
            return a;
        }

        private static void Hit(Character player, Character monster)
        {
            // One point of physical melee damage, dealt as a basic attack.
            var d = new Damage(player, 1, Damage.Attribute.Physical, Damage.AttackType.Melee, Damage.MotionType.Basic);
            player.TryAttackCharacter(Game.TargetOf(monster), ref d);
        }

        [Fact]
        public void J52_SmallMeteorsDuringAbyssMeteor2ChargeAreBasicAttacks()
        {
            Character player = Game.NewPlayer("HighWarlock_2");
            Game.NewMonster(health: 1000);
            var skill = new GameObject("AbyssMeteor_2");
            // Built inactive so _charged and _finish are set before the action wakes.
            skill.SetActive(false);
            skill.transform.SetParent(WeaponOf(player, "HighWarlock_2").transform, false);
            ChargeAction charge = skill.AddComponent<ChargeAction>();
            Motion charging = NewChild<Motion>(charge, "Charging"), finish = NewChild<Motion>(charge, "Finish");
            Set(charge, "_charged", charging);
            Set(charge, "_finish", finish);
            skill.SetActive(true);

            var meteor = new GameObject("Meteor");
            InstantAttack landing = meteor.AddComponent<InstantAttack>();
            ProjectileInstantAttack falling = meteor.AddComponent<ProjectileInstantAttack>();
            // Both meteor attacks start as skill hits, so any Basic seen later comes from the
            // charge.
            Set(Get(landing, "_hitInfo"), "_motionType", Damage.MotionType.Skill);
            Set(Get(falling, "_hitInfo"), "_motionType", Damage.MotionType.Skill);
            Projectile projectile = meteor.AddComponent<Projectile>();
            projectile.owner = player;
            var seen = new List<Damage.MotionType>();
            // Records the motion type of each hit the player lands, in order.
            player.onGaveDamage += (ITarget t, in Damage o, in Damage g, double dealt) => seen.Add(g.motionType);

            // While charging the meteors hit as basic attacks; after the release they are skill hits again.
            Assert.True(charge.TryStart());
            landing.Run(player);
            falling.Run(projectile);
            charge.DoAction(finish);
            landing.Run(player);
            falling.Run(projectile);
            // Order matters: two Basic hits while charging, then two Skill hits after DoAction
            // moves the charge to its finish.
            Assert.Equal(new[] { Damage.MotionType.Basic, Damage.MotionType.Basic, Damage.MotionType.Skill, Damage.MotionType.Skill }, seen);
        }

        [Fact]
        public void J60_PrisonerScrollBuffIsKeptWhenSwappingSkulls()
        {
            Character player = Game.NewPlayer("Prisoner_2", "Skul");
            WeaponInventory weapons = player.playerComponents.inventory.weapon;
            var buff = new ModifyDamage();
            // The buff is marked to go on a weapon swap, so its staying through three swaps shows
            // the rework at work.
            Set(buff, "_removeOnSwapWeapon", true);
            player.ability.Add(buff);

            weapons.ChangeWeapon(1);
            weapons.ChangeWeapon(0);
            weapons.ChangeWeapon(1);
            Game.Run(1.1f);
            Assert.True(player.ability.Contains(buff));

            // Once the Prisoner is no longer held, the kept buff goes within a second.
            WeaponOf(player, "Prisoner_2").state = Characters.Gear.Gear.State.Dropped;
            Game.Run(1.1f);
            Assert.False(player.ability.Contains(buff));
        }

        [Fact]
        public void J63_SkeletonSword4WoundsAt20PercentBleedsAtOnceAndTetanusTicks10()
        {
            Character player = Game.NewPlayer("Skeleton_Sword_4");
            Character monster = Game.NewMonster(health: 1000), other = Game.NewMonster(health: 1000);
            ApplyStatusOnGaveDamage wound = WoundOnHit();
            player.ability.Add(wound);
            Hit(player, monster);
            // Raised from 10 to 20 by the time the hit has been processed.
            Assert.Equal(20, Get(wound, "_chance"));

            // A Wound given to the second monster becomes Bleed at once.
            player.GiveStatus(other, new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Wound));
            Assert.True(other.status.IsApplying(CharacterStatus.Kind.Bleed));

            var tetanus = new Tetanus();
            Set(tetanus, "_damage", 3);
            other.ability.Add(tetanus);
            double before = other.health.currentHealth;
            // Just over a second of ticks takes 10 health, although _damage is 3.
            Game.Run(1.05f);
            Assert.Equal(before - 10, other.health.currentHealth, 6);
        }

        [Fact]
        public void SkeletonSword_Tier3Gets15AndOtherSkullsAreLeftAlone()
        {
            Character player = Game.NewPlayer("Skeleton_Sword_2", "Skeleton_Sword_3");
            Character monster = Game.NewMonster(health: 1000), other = Game.NewMonster(health: 1000);
            ApplyStatusOnGaveDamage wound = WoundOnHit();
            player.ability.Add(wound);
            Hit(player, monster);
            // The second tier leaves the chance at 10, and a Wound stays a Wound.
            Assert.Equal(10, Get(wound, "_chance"));
            player.GiveStatus(other, new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Wound));
            Assert.False(other.status.IsApplying(CharacterStatus.Kind.Bleed));

            // Slot 1 holds Skeleton_Sword_3, whose hit raises the same ability to 15.
            player.playerComponents.inventory.weapon.ChangeWeapon(1);
            Hit(player, monster);
            Assert.Equal(15, Get(wound, "_chance"));
        }

        /// <summary>
        /// Each skill is built inactive under the GhostRider weapon with a 20 s time cooldown, and
        /// activated only once its motion and cooldown are in place.
        /// </summary>
        private static Action NewSkill(Character player, string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            go.transform.SetParent(WeaponOf(player, "GhostRider").transform, false);
            Action action = go.AddComponent<Action>();
            action.motions = new[] { NewChild<Motion>(action, "Motion") };
            action.cooldown = new CooldownSerializer();
            action.cooldown.time.cooldownTime = 20f;
            go.SetActive(true);
            return action;
        }

        [Fact]
        public void J73_FlameBootsCooldownIs10sAndTheImpactDashIsSkipped()
        {
            Character player = Game.NewPlayer("GhostRider");
            Action boots = NewSkill(player, "FlameBoots_3"), polymorph = NewSkill(player, "FlameBoots_Polymorph");
            Assert.True(boots.TryStart());
            // Right after starting, FlameBoots_3 has 10 s to wait instead of its 20, while the
            // polymorph skill keeps 20.
            Assert.Equal(10f, boots.cooldown.time.remainTime);
            Assert.Equal(20f, polymorph.cooldown.time.cooldownTime);

            // The impact's periodic dash no longer moves the player.
            Move impact = NewChild<Move>(boots, "FlameBoots_Impact");
            Set(impact, "_distance", 3f);
            // A 3-unit move under the boots leaves the player at x = 0.
            impact.Run(player);
            Assert.Equal(0f, player.transform.position.x);
        }
    }
}
