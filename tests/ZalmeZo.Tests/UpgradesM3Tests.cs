/*
 * Tests three upgrades, Aging, BoneShield and Paranoia, by attaching each to a fresh player,
 * advancing simulated time and checking time scales, stats, bone balance or health. Each test
 * builds its characters with Game helpers, puts the upgrade on with PutOn and measures hits
 * through Hit. An upgrade is taken off only by removing it from the inventory list and letting
 * time run.
 */
using System.Collections.Generic;
using System.Linq;
using Characters;
using Characters.Abilities;
using Characters.Abilities.CharacterStat;
using Characters.Abilities.Upgrades;
using Characters.Gear.Upgrades;
using Data;
using Level;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ZalmeZo.Tests
{
    /// <summary>
    /// xUnit runs tests in one collection one after another, which these need because they share
    /// static state such as Game and the bone currency balance.
    /// </summary>
    [Collection("plugin")]
    public class UpgradesM3Tests
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so each one starts from a cleared game.
        /// </summary>
        public UpgradesM3Tests() { Game.Clear(); }

        /// <summary>The upgrade object by its game name, held and attached as the game does.</summary>
        private static UpgradeObject PutOn(Character player, string name, Ability ability)
        {
            var go = new GameObject(name);
            UpgradeObject u = go.AddComponent<UpgradeObject>();
            go.AddComponent<AbilityComponent>().ability = ability;
            // The upgrade must be in this list: the tests take it off just by removing it from
            // here.
            player.playerComponents.inventory.upgrade.upgrades.Add(u);
            u.Attach(player);
            return u;
        }

        /// <summary>
        /// The tests expect final movement speed to stay 1.0 after PutOn, so this -0.3 bonus must
        /// not take effect under these upgrade names.
        /// </summary>
        private static StatBonus Vanilla() =>
            new StatBonus(new Stat.Values(new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.MovementSpeed, -0.3)));

        /// <summary>
        /// Returns the health lost to one 10-point physical melee hit; a player attacker goes
        /// through TryAttackCharacter, so the attacker's own effects apply, while any other
        /// attacker damages the victim directly.
        /// </summary>
        private static double Hit(Character victim, Character attacker)
        {
            double before = victim.health.currentHealth;
            var d = new Damage(attacker, 10, Damage.Attribute.Physical, Damage.AttackType.Melee, Damage.MotionType.Basic);
            if (attacker.type == Character.Type.Player) attacker.TryAttackCharacter(Game.TargetOf(victim), ref d);
            else victim.health.TakeDamage(ref d);
            return before - victim.health.currentHealth;
        }

        [Fact]
        public void J84_AgingSlowsPlayerAndEnemiesUpTo50PercentThenResetsAndRaisesDamageUntilTakenOff()
        {
            Character player = Game.NewPlayer();
            Character monster = Game.NewMonster(health: 1000);
            UpgradeObject aging = PutOn(player, "Aging", Vanilla());
            Assert.Equal(1.0, player.stat.GetFinal(Stat.Kind.MovementSpeed), 6);

            var seen = new List<float>();
            // At -1% a second, the scale reaches the 0.5 floor near second 50; 56 steps cover both
            // the low and the restart.
            for (int i = 0; i < 56; i++)
            {
                Game.Run(1f);
                Assert.Equal(player.chronometer.master.timeScale, monster.chronometer.master.timeScale);
                seen.Add(monster.chronometer.master.timeScale);
            }
            Assert.InRange(seen[9], 0.89f, 0.91f);       // -1% a second
            int low = seen.IndexOf(seen.Min());
            Assert.Equal(0.5f, seen[low], 3);             // at most -50%, then from 0 again
            // A value of at least 0.99 after the low shows the slowdown restarting from zero.
            Assert.Contains(seen.Skip(low), s => s >= 0.99f);
            // Base 10 becomes 15 in both directions while Aging is on.
            Assert.Equal(15, Hit(player, monster), 6);
            Assert.Equal(15, Hit(monster, player), 6);

            player.playerComponents.inventory.upgrade.upgrades.Remove(aging);
            // A short run lets the removal reach both chronometers.
            Game.Run(0.1f);
            Assert.Equal(1f, player.chronometer.master.timeScale);
            Assert.Equal(1f, monster.chronometer.master.timeScale);
            Assert.Equal(10, Hit(player, monster), 6);
            Assert.Equal(10, Hit(monster, player), 6);
        }

        [Fact]
        public void J85_BoneShieldSpendsThreeBonesPerHitAndEveryThreeBonesLostGiveAttack()
        {
            Character player = Game.NewPlayer();
            Character monster = Game.NewMonster();
            GameData.Currency bone = GameData.Currency.bone;
            bone.balance = 9;
            PutOn(player, "BoneShield", Vanilla());
            Assert.Equal(1.0, player.stat.GetFinal(Stat.Kind.MovementSpeed), 6);

            // Each blocked hit costs three bones: 9, then 6, then 3.
            Assert.Equal(0, Hit(player, monster));
            Assert.Equal(0, Hit(player, monster));
            Assert.Equal(3, bone.balance);
            // Leaves 2; lost so far is 6 + 1 = 7, which holds two full threes, so attack rises by
            // 2% as 1.02.
            Assert.True(bone.Consume(1));          // any spending counts: 7 lost
            Game.Run(1.1f);
            Assert.Equal(1.02, player.stat.GetFinal(Stat.Kind.PhysicalAttackDamage), 6);
            Assert.Equal(1.02, player.stat.GetFinal(Stat.Kind.MagicAttackDamage), 6);
        }

        [Fact]
        public void BoneShield_TwoBonesCancelNothing_TakingItOffOrANewRunClearsTheBonus()
        {
            Character player = Game.NewPlayer();
            Character monster = Game.NewMonster();
            GameData.Currency bone = GameData.Currency.bone;
            bone.balance = 5;
            UpgradeObject shield = PutOn(player, "BoneShield", Vanilla());
            Assert.Equal(0, Hit(player, monster));
            // One block takes 5 down to 2; with fewer than three bones the full 10 lands and
            // nothing is spent.
            Assert.Equal(10, Hit(player, monster));   // 2 bones left: the hit lands, none spent
            Assert.Equal(2, bone.balance);
            Game.Run(1.1f);
            // Three bones lost give one step of 1%.
            Assert.Equal(1.01, player.stat.GetFinal(Stat.Kind.PhysicalAttackDamage), 6);

            player.playerComponents.inventory.upgrade.upgrades.Remove(shield);
            Game.Run(1.1f);
            Assert.Equal(1.0, player.stat.GetFinal(Stat.Kind.PhysicalAttackDamage), 6);
            Assert.Equal(10, Hit(player, monster));

            // Three bones were lost before, yet the bonus stays at 1.0, so the count starts again.
            shield = PutOn(player, "BoneShield", Vanilla());   // counting starts again
            Game.Run(1.1f);
            Assert.Equal(1.0, player.stat.GetFinal(Stat.Kind.PhysicalAttackDamage), 6);
            // One block spends these three, giving 1.01.
            bone.balance = 3;
            Assert.Equal(0, Hit(player, monster));
            Game.Run(1.1f);
            Assert.Equal(1.01, player.stat.GetFinal(Stat.Kind.PhysicalAttackDamage), 6);
            // ResetGame clears the bonus at once, with no Run before the check.
            new GameObject("Level").AddComponent<LevelManager>().ResetGame();
            Assert.Equal(1.0, player.stat.GetFinal(Stat.Kind.PhysicalAttackDamage), 6);
        }

        [Fact]
        public void J86_ParanoiaGrowsThornsEveryThreeSecondsThatHurtOnlyEnemies()
        {
            Character player = Game.NewPlayer();
            Character ally = Game.NewMonster("Ally", type: Character.Type.PlayerMinion);
            Character monster = Game.NewMonster();
            PutOn(player, "Paranoia", new Paranoia());
            // One bush after 3.1 seconds, a second after three more.
            Game.Run(3.1f);
            Assert.Single(Object.FindObjectsOfType<ThornBush>());
            Game.Run(3f);
            ThornBush[] thorns = Object.FindObjectsOfType<ThornBush>();
            Assert.Equal(2, thorns.Length);

            // With damage 10, the player and the PlayerMinion ally stay at 100 and only the
            // monster drops to 90.
            thorns[0].damage = 10;
            thorns[0].Attack(player);
            thorns[0].Attack(ally);
            thorns[0].Attack(monster);
            Assert.Equal(100, player.health.currentHealth);
            Assert.Equal(100, ally.health.currentHealth);
            Assert.Equal(90, monster.health.currentHealth);
        }
    }
}
