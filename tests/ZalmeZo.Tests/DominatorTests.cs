/*
 * Exercises the Dominator rules on a player built from "EvilSwordMan": the crit bonus while a
 * polymorph passive is held, wounds on skill hits, and attack growth per revive. Each check builds
 * real Action and Motion components, starts a motion with DoMotion, and then sends a Damage
 * through TryAttackCharacter. Between checks, EndBehaviour closes a cast so that the next DoMotion
 * counts as a new one. The revive check reads Dominator.ReviveStackOf before and after, so the
 * expected value holds whatever count the player starts with.
 */
using Characters;
using Characters.Abilities;
using Characters.Abilities.Weapons;
using Characters.Actions;
using UnityEngine;
using Xunit;
using Action = Characters.Actions.Action;

namespace ZalmeZo.Tests
{
    /// <summary>
    /// Sharing the "plugin" collection keeps these tests from running in parallel with the other
    /// tests that use the same static Game state.
    /// </summary>
    [Collection("plugin")]
    public class DominatorTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts from a cleared Game.
        /// </summary>
        public DominatorTests() { Game.Clear(); }

        /// <summary>
        /// Builds a one-motion Action under the owner, with both links set (motion to action,
        /// action to its motions), so that DoMotion sees it as a cast of the given type.
        /// </summary>
        private static Motion NewMotion(Character owner, Action.Type type)
        {
            var go = new GameObject(type + "Action");
            go.transform.SetParent(owner.transform, false);
            Action action = go.AddComponent<Action>();
            action.type = type;
            action.owner = owner;
            Motion motion = go.AddComponent<Motion>();
            motion.action = action;
            action.motions = new[] { motion };
            return motion;
        }

        /// <summary>
        /// One point of physical melee damage is enough here: the checks read statuses, not health.
        /// </summary>
        private static Damage Hit(Character player, Damage.MotionType motionType)
        {
            return new Damage(player, 1, Damage.Attribute.Physical, Damage.AttackType.Melee, motionType);
        }

        [Fact]
        public void J04_DominatorCritWhileTransformedWoundsOncePerCastAndGrowsOnRevive()
        {
            Character player = Game.NewPlayer("EvilSwordMan");
            Character monster = Game.NewMonster(health: 1000);
            // Lets the player's start-up finish before the baseline stat is read.
            Game.Run(1.1f);

            // Transformed: +20pp crit chance, taken off when the transformation ends.
            var polymorph = new PolymorphPassive();
            player.ability.Add(polymorph);
            // The base final crit chance is 1.0, so the passive's +0.2 percent points read as 1.2,
            // and 1.0 again once it is removed.
            Assert.Equal(1.2, player.stat.GetFinal(Stat.Kind.CriticalChance), 6);
            player.ability.Remove(polymorph);
            Assert.Equal(1.0, player.stat.GetFinal(Stat.Kind.CriticalChance), 6);

            // A skill hit wounds and bleeds at once; the same cast does not wound that victim
            // again, the next cast does.
            Motion skill = NewMotion(player, Action.Type.Skill);
            // The first hit in this cast applies Bleed. Bleed is then removed so that the second
            // hit's lack of Bleed is visible.
            player.DoMotion(skill, 1f);
            Damage d = Hit(player, Damage.MotionType.Skill);
            Assert.True(player.TryAttackCharacter(Game.TargetOf(monster), ref d));
            Assert.True(monster.status.IsApplying(CharacterStatus.Kind.Bleed));
            monster.status.Remove(CharacterStatus.Kind.Bleed);
            d = Hit(player, Damage.MotionType.Skill);
            player.TryAttackCharacter(Game.TargetOf(monster), ref d);
            // The same cast must give this victim neither Wound nor a new Bleed.
            Assert.False(monster.status.IsApplying(CharacterStatus.Kind.Wound));
            Assert.False(monster.status.IsApplying(CharacterStatus.Kind.Bleed));
            // Ending the behaviour closes the cast, so the next DoMotion starts a new one, and the
            // victim can be wounded again.
            skill.EndBehaviour();
            player.DoMotion(skill, 1f);
            d = Hit(player, Damage.MotionType.Skill);
            player.TryAttackCharacter(Game.TargetOf(monster), ref d);
            Assert.True(monster.status.IsApplying(CharacterStatus.Kind.Bleed));

            // A basic hit never wounds.
            skill.EndBehaviour();
            // A fresh monster, so that statuses left by the skill casts can't hide a Wound from
            // the basic hit.
            Character other = Game.NewMonster(health: 1000);
            player.DoMotion(NewMotion(player, Action.Type.BasicAttack), 1f);
            d = Hit(player, Damage.MotionType.Basic);
            player.TryAttackCharacter(Game.TargetOf(other), ref d);
            Assert.False(other.status.IsApplying(CharacterStatus.Kind.Wound));
            Assert.False(other.status.IsApplying(CharacterStatus.Kind.Bleed));

            // Two revives: damage x1.2 x1.2.
            int before = Dominator.ReviveStackOf(player);
            var revive = new Revive();
            player.ability.Add(revive);
            // One Revive ability covers both lethal hits. Each fixed 10000 hit would kill, and the
            // assertion checks that the player comes back alive.
            for (int i = 0; i < 2; i++)
            {
                Damage kill = new Damage(monster, 10000, Damage.Attribute.Fixed, Damage.AttackType.Melee, Damage.MotionType.Basic);
                player.health.TakeDamage(ref kill);
                Assert.False(player.health.dead);
            }
            Assert.Equal(before + 2, Dominator.ReviveStackOf(player));
            // Each revive multiplies attack damage by 1.2. Starting from 0 stacks, the final is
            // 1.2 × 1.2 = 1.44.
            Assert.Equal(System.Math.Pow(1.2, before + 2), player.stat.GetFinal(Stat.Kind.AttackDamage), 6);
        }
    }
}
