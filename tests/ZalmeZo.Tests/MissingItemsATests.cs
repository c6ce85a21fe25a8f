/*
 * Tests the CoinOfExtinction, DespairAndPain, TheChosenWarriorsArmor and ArchitectsBreastplate
 * items, and checks that none acts when not held. Items are objects holding ability components,
 * equipped at a given slot, and the tests add their abilities to the player by hand where needed.
 * Actions are an Action with one Motion, pressed through TryStart and ended at once through
 * EndBehaviour, so effects driven by actions fire without waiting. Hit counts shield with health,
 * so damage the shield absorbs still reads as lost.
 */
using System.Reflection;
using Characters;
using Characters.Abilities;
using Characters.Abilities.Items;
using Characters.Actions;
using Characters.Cooldowns;
using Characters.Gear.Items;
using UnityEngine;
using Xunit;
using Action = Characters.Actions.Action;

namespace ZalmeZo.Tests
{
    [Collection("plugin")]
    public class MissingItemsATests
    {
        public MissingItemsATests() { Game.Clear(); }

        /// <summary>
        /// Reaches the private instance fields these types keep, such as _statOnB and _amount.
        /// </summary>
        private const BindingFlags Field = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>An item of the given prefab name holding the given abilities, one component each.</summary>
        private static Item NewItem(string name, params Ability[] abilities)
        {
            var go = new GameObject(name);
            // The object stays active here, so Item wakes before its ability children are added.
            Item item = go.AddComponent<Item>();
            foreach (Ability ability in abilities)
            {
                var child = new GameObject(ability.GetType().Name);
                child.transform.SetParent(go.transform, false);
                child.AddComponent<AbilityComponent>().ability = ability;
            }
            return item;
        }

        private static void Equip(Character player, Item item, int slot)
        {
            // No ability is attached to the player here; tests call player.ability.Add themselves
            // where the item's ability must act.
            player.playerComponents.inventory.item.EquipAt(item, slot);
        }

        private static OmenManaCycle NewCycle(double takingDamageOnB)
        {
            var cycle = new OmenManaCycle();
            // One Percent TakingDamage value for state B, e.g. 0.5 per coin gives 0.5 x 0.5 = 0.25
            // with two coins.
            typeof(OmenManaCycle).GetField("_statOnB", Field).SetValue(cycle,
                new Stat.Values(new Stat.Value(Stat.Category.Percent, Stat.Kind.TakingDamage, takingDamageOnB)));
            return cycle;
        }

        private static Shield NewShield(float amount)
        {
            var shield = new Shield();
            typeof(Shield).GetField("_amount", Field).SetValue(shield, amount);
            return shield;
        }

        private static Action NewAction(Character owner, Action.Type type)
        {
            var go = new GameObject(type + "Action");
            go.transform.SetParent(owner.transform, false);
            Action action = go.AddComponent<Action>();
            action.type = type;
            action.owner = owner;
            Motion motion = go.AddComponent<Motion>();
            action.motions = new[] { motion };
            return action;
        }

        /// <summary>Presses the action (cooldown, start) and lets its motion end.</summary>
        private static void Use(Action action)
        {
            // TryStart must succeed, so pressing a skill with no stack left fails the test.
            Assert.True(action.TryStart());
            action.motions[0].EndBehaviour();
        }

        /// <summary>The health the target loses to a 100 hit of the attacker.</summary>
        private static double Hit(Character from, Character to, Damage.MotionType motion = Damage.MotionType.Basic, double amount = 100)
        {
            // Health and shield are summed before and after, so a hit the shield takes fully still
            // returns its amount.
            double before = to.health.currentHealth + to.health.shield;
            var damage = new Damage(from, amount, Damage.Attribute.Physical, Damage.AttackType.Melee, motion);
            from.TryAttackCharacter(Game.TargetOf(to), ref damage);
            return before - to.health.currentHealth - to.health.shield;
        }

        private static int Stuns(Character player, Character monster, int hits, Damage.MotionType motion = Damage.MotionType.Basic)
        {
            int n = 0;
            for (int i = 0; i < hits; i++)
            {
                // The stun is cleared before each hit, so each hit counts only the stun it caused.
                monster.status.Remove(CharacterStatus.Kind.Stun);
                Hit(player, monster, motion);
                if (monster.status.IsApplying(CharacterStatus.Kind.Stun)) n++;
            }
            return n;
        }

        private static Action NewSkill(Character player)
        {
            Action skill = NewAction(player, Action.Type.Skill);
            skill.cooldown = new CooldownSerializer();
            // Two stacks, so two presses in a row both start despite the cooldown.
            skill.cooldown.time.maxStack = 2;
            skill.cooldown.time.stacks = 2;
            return skill;
        }

        [Fact]
        public void J30_CoinMultipliesDamagePerCoinInStateAAndFlipsToFasterCooldownsOnEachSkill()
        {
            Character player = Game.NewPlayer();
            Character monster = Game.NewMonster(health: 1e9);
            var cycles = new[] { NewCycle(0.5), NewCycle(0.5) };
            for (int i = 0; i < 2; i++)
            {
                Equip(player, NewItem("CoinOfExtinction", cycles[i]), i);
                player.ability.Add(cycles[i]);   // the game attaches the coin's own cycle
            }
            Game.Run(1.1f);
            Action skill = NewSkill(player);

            double a = Hit(player, monster);
            Use(skill);
            Game.Run(0.05f);
            double b = Hit(player, monster);
            // With two coins, damage in state A must be 1.96 times the damage in state B, after
            // the skill flipped to B.
            Assert.Equal(1.96, a / b, 6);
            // In state B, skill cooldown speed must read 2.3 and TakingDamage 0.25.
            Assert.Equal(2.3, player.stat.GetFinal(Stat.Kind.SkillCooldownSpeed), 6);
            Assert.Equal(0.25, player.stat.GetFinal(Stat.Kind.TakingDamage), 6);

            // The game's own refresh (the cycle given again) does not flip; the next skill does.
            player.ability.Add(cycles[0]);
            Assert.Equal(0.25, player.stat.GetFinal(Stat.Kind.TakingDamage), 6);
            Use(skill);
            Game.Run(0.05f);
            // The next skill flips back to A: damage equals a again and both stats return to 1.0.
            Assert.Equal(a, Hit(player, monster), 6);
            Assert.Equal(1.0, player.stat.GetFinal(Stat.Kind.SkillCooldownSpeed), 6);
            Assert.Equal(1.0, player.stat.GetFinal(Stat.Kind.TakingDamage), 6);
        }

        [Fact]
        public void J31_DespairStacksOnActionsAndBasicHitsSlowTheEnemy()
        {
            Character player = Game.NewPlayer();
            Equip(player, NewItem("DespairAndPain"), 0);
            Game.Run(1.1f);
            Character monster = Game.NewMonster(health: 1e9);

            // Basic attack, jump attack, skill and dash stack, hit or miss; a jump does not.
            foreach (Action.Type t in new[] { Action.Type.BasicAttack, Action.Type.JumpAttack, Action.Type.Skill, Action.Type.Dash, Action.Type.Jump })
                Use(NewAction(player, t));
            Hit(player, monster, Damage.MotionType.Skill);
            // A skill hit must not slow; a basic hit after four stacks must set the time scale to
            // 0.92.
            Assert.Equal(1f, monster.chronometer.animation.timeScale);
            Hit(player, monster);
            Assert.Equal(0.92f, monster.chronometer.animation.timeScale, 4);

            Action basic = NewAction(player, Action.Type.BasicAttack);
            // Thirty more basic attacks, 34 stacks in all, must still give a scale of only 0.6.
            for (int i = 0; i < 30; i++) Use(basic);
            Hit(player, monster);
            Assert.Equal(0.6f, monster.chronometer.animation.timeScale, 4);
        }

        [Fact]
        public void J32_WarriorsArmorStunsOnBasicHitsWhileShieldedTwentyPercentPerArmour()
        {
            Character player = Game.NewPlayer();
            Equip(player, NewItem("TheChosenWarriorsArmor", new ChosenWarriorsArmor()), 0);
            Game.Run(1.1f);
            // 1e12 health keeps the monster alive through thousands of hits of 100.
            Character monster = Game.NewMonster(health: 1e12);

            Assert.Equal(0, Stuns(player, monster, 300));
            // A 1e9 shield absorbs every hit, so the player stays shielded for all the rolls
            // below.
            player.ability.Add(NewShield(1e9f));
            Assert.Equal(0, Stuns(player, monster, 300, Damage.MotionType.Skill));
            Assert.InRange(Stuns(player, monster, 2000), 300, 500);      // 20%: about 400
            Equip(player, NewItem("TheChosenWarriorsArmor", new ChosenWarriorsArmor()), 1);
            Assert.InRange(Stuns(player, monster, 2000), 600, 840);      // 1 - 0.8^2 = 36%: about 720
        }

        [Fact]
        public void J33_ArchitectShieldLastsAndIsNotRenewedWhileItHoldsAndAHitGivesPhysicalAttackFor5s()
        {
            Character player = Game.NewPlayer();
            Character monster = Game.NewMonster();
            Shield shield = NewShield(10f);
            Equip(player, NewItem("ArchitectsBreastplate", shield), 0);
            // Equipping must make the shield last forever.
            Assert.Equal(float.PositiveInfinity, shield.duration);
            Game.Run(1.1f);

            player.ability.Add(shield);   // a skill gives the shield
            // A 4 hit leaves 10 - 4 = 6 shield and must give physical attack 1.9.
            Hit(monster, player, amount: 4);
            Assert.Equal(6, player.health.shield, 6);
            Assert.Equal(1.9, player.stat.GetFinal(Stat.Kind.PhysicalAttackDamage), 6);

            // Adding it again while it holds must keep 6, not renew it to 10. After 5.1 seconds
            // the attack bonus is gone, while the shield still holds 6.
            player.ability.Add(shield);   // another skill while it holds
            Game.Run(0.05f);
            Assert.Equal(6, player.health.shield, 6);
            Game.Run(5.1f);
            Assert.Equal(1.0, player.stat.GetFinal(Stat.Kind.PhysicalAttackDamage), 6);
            Assert.Equal(6, player.health.shield, 6);

            // Once broken, the next skill gives a new shield.
            Hit(monster, player, amount: 6);
            Game.Run(0.05f);
            player.ability.Add(shield);
            Game.Run(0.05f);
            Assert.Equal(10, player.health.shield, 6);
        }

        [Fact]
        public void ItemsNotHeldDoNothing()
        {
            Character player = Game.NewPlayer();
            Character monster = Game.NewMonster(health: 1e9);
            Game.Run(1.1f);

            // With nothing held, no stat, slow or stun may change, and re-adding the shield after
            // a 4 hit must renew it to 10.
            Use(NewSkill(player));
            Use(NewAction(player, Action.Type.BasicAttack));
            Assert.Equal(1.0, player.stat.GetFinal(Stat.Kind.SkillCooldownSpeed), 6);
            Assert.Equal(100, Hit(player, monster), 6);
            Assert.Equal(1f, monster.chronometer.animation.timeScale);

            Shield shield = NewShield(10f);
            player.ability.Add(shield);
            Assert.Equal(0, Stuns(player, monster, 200));
            Hit(monster, player, amount: 4);
            Assert.Equal(1.0, player.stat.GetFinal(Stat.Kind.PhysicalAttackDamage), 6);
            player.ability.Add(shield);
            Game.Run(0.05f);
            Assert.Equal(10, player.health.shield, 6);
        }

        [Fact]
        public void CoinDroppedInStateBGoesBackToA()
        {
            Character player = Game.NewPlayer();
            OmenManaCycle cycle = NewCycle(0.5);
            Item coin = NewItem("CoinOfExtinction", cycle);
            Equip(player, coin, 0);
            player.ability.Add(cycle);
            Game.Run(1.1f);
            // One coin: the skill flips to state B, giving TakingDamage 0.5.
            Use(NewSkill(player));
            Assert.Equal(0.5, player.stat.GetFinal(Stat.Kind.TakingDamage), 6);

            // Dropping the coin in state B must bring both stats back to their state A value of
            // 1.0.
            player.playerComponents.inventory.item.Drop(0);
            coin.OnDropped();
            Game.Run(1.1f);
            Assert.Equal(1.0, player.stat.GetFinal(Stat.Kind.SkillCooldownSpeed), 6);
            Assert.Equal(1.0, player.stat.GetFinal(Stat.Kind.TakingDamage), 6);
        }
    }
}
