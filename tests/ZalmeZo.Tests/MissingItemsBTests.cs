/*
 * Checks item reworks by building bare Unity objects named after the game's items, equipping them
 * in the player's inventory, letting game time run and asserting on damage rolls, health,
 * statuses, summoned clones and magic attack. The helpers wire each setup: Equip puts a new Item
 * in slot 0, Child and Prefab build hierarchies, and Set writes private fields through Harmony's
 * Traverse. The effects depend on the item being held. ItemsNotHeld builds the same swing and
 * slash without equipping them and expects the unchanged ranges and damage.
 */
using System.Collections.Generic;
using System.Linq;
using Characters;
using Characters.Gear.Items;
using Characters.Gear.Quintessences;
using Characters.Gear.Weapons;
using Characters.Operations;
using Characters.Operations.Customs;
using Characters.Operations.Summon;
using Characters.Player;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Action = Characters.Actions.Action;
using InstantAttack = Characters.Operations.Attack.InstantAttack;
using Motion = Characters.Actions.Motion;
using Object = UnityEngine.Object;

namespace ZalmeZo.Tests
{
    /// <summary>
    /// The xUnit collection name groups these tests with the others marked plugin so they never run
    /// in parallel. That matters because they share one scene and count the objects in it with
    /// FindObjectsOfType.
    /// </summary>
    [Collection("plugin")]
    public class MissingItemsBTests
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so Game.Clear runs before each one.
        /// </summary>
        public MissingItemsBTests() { Game.Clear(); }

        private static readonly CharacterStatus.ApplyInfo Wound = new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Wound);

        /// <summary>An item of that prefab name, equipped in the player's first slot.</summary>
        private static GameObject Equip(Character player, string name)
        {
            var go = new GameObject(name);
            player.playerComponents.inventory.item.EquipAt(go.AddComponent<Item>(), 0);
            return go;
        }

        private static T Child<T>(GameObject parent, string name) where T : Component
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go.AddComponent<T>();
        }

        private static void Set(object o, string field, object value) { Traverse.Create(o).Field(field).SetValue(value); }

        /// <summary>A prefab: kept under an inactive holder, so only its copies are on the field.</summary>
        private static GameObject Prefab(string name)
        {
            // The inactive holder keeps the prefab inactive in the hierarchy. FindObjectsOfType
            // skips inactive objects, so Clones and Crows count only the spawned copies.
            var holder = new GameObject("Prefabs");
            holder.SetActive(false);
            var go = new GameObject(name);
            go.transform.SetParent(holder.transform, false);
            return go;
        }

        /// <summary>
        /// An 8 to 12 damage range under the item. J34 expects 16 to 24 once SoulKiller is held,
        /// and ItemsNotHeld expects it unchanged.
        /// </summary>
        private static AttackDamage SoulKillerSwing(GameObject item)
        {
            AttackDamage swing = Child<AttackDamage>(item, "Swing");
            swing.minAttackDamage = 8;
            swing.maxAttackDamage = 12;
            return swing;
        }

        [Fact]
        public void J34_SoulKillerSwingRollsDouble()
        {
            Character player = Game.NewPlayer();
            AttackDamage swing = SoulKillerSwing(Equip(player, "SoulKiller"));
            Game.Run(1.1f);
            // The amount is read twenty times so a single lucky roll cannot pass. Every value must
            // lie within double the 8 and 12 bounds.
            for (int i = 0; i < 20; i++) Assert.InRange(swing.amount, 16f, 24f);
        }

        [Fact]
        public void J35_GoldenManeSlashHitsAtOneAndAHalfAndTwicePerTrigger()
        {
            Character player = Game.NewPlayer();
            Character monster = Game.NewMonster(health: 100);
            GoldenManeSlash slash = Child<GoldenManeSlash>(Equip(player, "GoldenManeRapier"), "GoldenSlash");
            Game.Run(1.1f);
            // One trigger takes 15 of 100 health at once and a second 15 within half a second, so
            // 100 goes to 85 and then 70. When the rapier is not held, a single 10 lands instead.
            slash.Run(player, monster);
            Assert.Equal(85, monster.health.currentHealth, 6);
            Game.Run(0.5f);
            Assert.Equal(70, monster.health.currentHealth, 6);
            // The hitInfo multiplier is still 1 afterwards, so the extra damage does not come from
            // a rewritten multiplier on the slash.
            Assert.Equal(1f, slash.hitInfo.damageMultiplier);
        }

        [Fact]
        public void J36_MiracleGrailAppliesEachWoundOnceMore()
        {
            Character player = Game.NewPlayer();
            Character monster = Game.NewMonster();
            Equip(player, "MiracleGrail");
            Game.Run(1.1f);
            // GiveStatus still reports success, but the extra application shows as Bleed on the
            // monster and no Wound remains.
            Assert.True(player.GiveStatus(monster, Wound));
            Assert.True(monster.status.IsApplying(CharacterStatus.Kind.Bleed));
            Assert.False(monster.status.IsApplying(CharacterStatus.Kind.Wound));
        }

        [Fact]
        public void ItemsNotHeld_SwingSlashAndWoundStayVanilla()
        {
            Character player = Game.NewPlayer();
            Character monster = Game.NewMonster(health: 100);
            // Same names and values as the held cases, but neither object is ever equipped.
            AttackDamage swing = SoulKillerSwing(new GameObject("SoulKiller"));
            GoldenManeSlash slash = Child<GoldenManeSlash>(new GameObject("GoldenManeRapier"), "GoldenSlash");
            Game.Run(1.1f);
            for (int i = 0; i < 20; i++) Assert.InRange(swing.amount, 8f, 12f);
            slash.Run(player, monster);
            Game.Run(0.5f);
            Assert.Equal(90, monster.health.currentHealth, 6);
            player.GiveStatus(monster, Wound);
            Assert.True(monster.status.IsApplying(CharacterStatus.Kind.Wound));
            Assert.False(monster.status.IsApplying(CharacterStatus.Kind.Bleed));
        }

        [Fact]
        public void J37_GenieDashAndSkillSummonClonesThatHitAsThePlayer()
        {
            Character player = Game.NewPlayer("Genie_3");
            player.gameObject.AddComponent<PlayerCriticalEffect>();
            Game.NewMonster(health: 1000);
            var hits = new List<Damage.AttackType>();
            // Records each hit's attack type and makes every hit critical. The nine entries later
            // show every clone hit as Melee, although the clone's own hit was marked Additional.
            player.onGiveDamage.Add(0, (ITarget t, ref Damage d) => { hits.Add(d.attackType); d.critical = true; return false; });

            // The dash clone: a pooled runner whose attack is an additional hit.
            GameObject clone = Prefab("GenieDashClone");
            // The runner gets an empty OperationInfos from its own object. The attack that counts
            // as the clone's hit is the InstantAttack child.
            Set(clone.AddComponent<OperationRunner>(), "_operationInfos", clone.AddComponent<OperationInfos>());
            // Traverse steps into the _hitInfo field and then its _type, marking the clone's
            // attack Additional. The Melee expected later can therefore only come from the rework.
            Traverse.Create(Child<InstantAttack>(clone, "Attack")).Field("_hitInfo").Field("_type").SetValue(Damage.AttackType.Additional);
            GameObject weapon = player.GetComponentInChildren<Weapon>().gameObject;
            Action dash = Child<Action>(weapon, "Dash");
            dash.type = Action.Type.Dash;
            SummonOperationRunner summon = Child<SummonOperationRunner>(dash.gameObject, "Clone");
            Set(summon, "_operationRunner", clone.GetComponent<OperationRunner>());
            Action skill = Child<Action>(weapon, "Skill");
            skill.type = Action.Type.Skill;
            Motion motion = skill.gameObject.AddComponent<Motion>();

            // One dash summon yields three clones and raises the player's master time scale to 5.
            summon.Run(player);
            Assert.Equal(3, Clones());
            Assert.Equal(5f, player.chronometer.master.timeScale);
            // The skill adds six more clones, nine in all, and each of the nine hits once.
            skill.DoAction(motion);
            Assert.Equal(9, Clones());
            Assert.Equal(9, hits.Count);
            Assert.All(hits, h => Assert.Equal(Damage.AttackType.Melee, h));
        }

        private static int Clones()
        {
            // Instantiate names copies GenieDashClone(Clone), hence StartsWith. The inactive
            // prefab is skipped by FindObjectsOfType.
            return Object.FindObjectsOfType<OperationRunner>().Count(r => r.name.StartsWith("GenieDashClone"));
        }

        /// <summary>
        /// The quintessence is added straight to the inventory list. SummonMinion gets the crow
        /// prefab as a GameObject, while DespawnMinions gets its Minion component.
        /// </summary>
        private static Quintessence RavenEssence(Character player, out SummonMinion summon, out DespawnMinions absorb)
        {
            GameObject crow = Prefab("RavenCrow");
            Minion proto = crow.AddComponent<Minion>();
            var go = new GameObject("RavenLord");
            Quintessence essence = go.AddComponent<Quintessence>();
            summon = Child<SummonMinion>(go, "Summon");
            Set(summon, "_minion", crow);
            absorb = Child<DespawnMinions>(go, "Absorb");
            Set(absorb, "_minion", proto);
            player.playerComponents.inventory.quintessence.items.Add(essence);
            return essence;
        }

        /// <summary>
        /// Only active minions are counted, so the inactive prototype is never included.
        /// </summary>
        private static int Crows() { return Object.FindObjectsOfType<Minion>().Length; }

        private static double Magic(Character c) { return c.stat.GetFinal(Stat.Kind.MagicAttackDamage); }

        [Fact]
        public void J39_RavenCrowsRaiseMagicAttackAndAbsorbingBlocksNewCrows()
        {
            Character player = Game.NewPlayer();
            Quintessence essence = RavenEssence(player, out SummonMinion summon, out DespawnMinions absorb);
            Game.Run(0.5f);
            double plain = Magic(player);

            summon.Run(player);
            summon.Run(player);
            Game.Run(0.5f);
            // Two crows give plain times 1.2, which is 10 percent per crow.
            Assert.Equal(plain * 1.2, Magic(player), 6);

            // Using the essence and despawning removes both crows and leaves 0.4 over plain.
            essence.Use();
            absorb.Run(player);
            Game.Run(0.5f);
            Assert.Equal(0, Crows());
            Assert.Equal(plain * 1.4, Magic(player), 6);

            // Right after absorbing, a summon adds no crow. Only after the essence cooldown is
            // advanced by a second does the next summon go through.
            summon.Run(player);
            Assert.Equal(0, Crows());
            essence.cooldown.time.Update(1f);
            summon.Run(player);
            // After 12 s the absorb bonus has lapsed, and the single crow leaves plain times 1.1.
            Game.Run(12f);
            Assert.Equal(1, Crows());
            Assert.Equal(plain * 1.1, Magic(player), 6);
        }

        [Fact]
        public void RavenFeatherSwapSummonsACrowForTwentySeconds()
        {
            Character player = Game.NewPlayer();
            RavenEssence(player, out _, out _);
            Equip(player, "RavenLordsFeather");
            PoolObject vortex = new GameObject("RavenLordsFeather_Vortex").AddComponent<PoolObject>();
            Game.Run(1.1f);
            double plain = Magic(player);

            // Spawning a pool object with the feather's vortex name calls one crow. That gives
            // plus 10 percent while it stays, and magic attack returns to plain once the crow
            // leaves after 20 s.
            vortex.Spawn(true);
            Game.Run(0.5f);
            Assert.Equal(1, Crows());
            Assert.Equal(plain * 1.1, Magic(player), 6);
            Game.Run(20f);
            Assert.Equal(0, Crows());
            Assert.Equal(plain, Magic(player), 6);
        }
    }
}
