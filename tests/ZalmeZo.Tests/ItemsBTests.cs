/*
 * Tests item and essence behaviour against the game's own types. Each test builds a fresh player,
 * monsters and gear, sets private fields by reflection and equips or attaches the gear. It then
 * hits, runs operations or advances time, and asserts on health lost, stats, statuses and
 * inscription counts. The helpers share one path: NewItem or NewEssence builds an inactive object,
 * hangs ability components under it and activates it. Equip puts it in the first free slot and
 * adds its abilities to the player, and Hit measures the health one damage takes. The plugin
 * collection makes xUnit run these tests one at a time.
 */
using System.Linq;
using Characters;
using Characters.Abilities;
using Characters.Abilities.Customs;
using Characters.Abilities.Essences;
using Characters.Abilities.Items;
using Characters.Gear.Items;
using Characters.Gear.Quintessences;
using Characters.Gear.Synergy.Inscriptions;
using Characters.Operations;
using Characters.Operations.Attack;
using Characters.Operations.Customs;
using Characters.Operations.Fx;
using Characters.Player;
using HarmonyLib;
using Level;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ZalmeZo.Tests
{
    [Collection("plugin")]
    public class ItemsBTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so Game.Clear runs before each one and no
        /// test starts from objects another left behind.
        /// </summary>
        public ItemsBTests() { Game.Clear(); }

        /// <summary>
        /// AccessTools looks the field up on the runtime type, so private fields of the game's
        /// types can be written; a name not found on that type makes the call fail instead of being
        /// skipped.
        /// </summary>
        private static void Set(object o, string field, object value) => AccessTools.Field(o.GetType(), field).SetValue(o, value);

        /// <summary>
        /// Returns the value boxed, so callers compare it as an object, e.g. Assert.Equal(20,
        /// Get(wound, "_chance")).
        /// </summary>
        private static object Get(object o, string field) => AccessTools.Field(o.GetType(), field).GetValue(o);

        /// <summary>
        /// Keeps the child's local transform (worldPositionStays false), and
        /// GetComponentsInChildren on the parent finds the new component.
        /// </summary>
        private static T NewChild<T>(Component parent, string name) where T : Component
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go.AddComponent<T>();
        }

        /// <summary>An item by its game name, with one ability component per ability below it.</summary>
        private static Item NewItem(string name, params Ability[] abilities)
        {
            var go = new GameObject(name);
            // Kept inactive while children are added, so the Item's Unity Awake runs only on the
            // SetActive(true) below, after its ability children exist.
            go.SetActive(false);
            Item item = go.AddComponent<Item>();
            // Each child is named after its ability's type, e.g. a ChosenThiefDaggers ability sits
            // under a child named ChosenThiefDaggers.
            foreach (Ability a in abilities) NewChild<AbilityComponent>(item, a.GetType().Name).ability = a;
            go.SetActive(true);
            return item;
        }

        /// <summary>Equips the item in the first free slot as the game does, then attaches its abilities to the player.</summary>
        private static Item Equip(Character player, Item item)
        {
            ItemInventory items = player.playerComponents.inventory.item;
            // IndexOf(null) gives the first empty slot; with none it is -1, and Count is used
            // instead, one past the last slot.
            int slot = items.items.IndexOf(null);
            items.EquipAt(item, slot < 0 ? items.items.Count : slot);
            // Abilities are attached explicitly after EquipAt; includeInactive true also reaches
            // components on inactive children.
            foreach (AbilityComponent c in item.GetComponentsInChildren<AbilityComponent>(true)) player.ability.Add(c.ability);
            return item;
        }

        private static Item Equip(Character player, string name, params Ability[] abilities) => Equip(player, NewItem(name, abilities));

        /// <summary>An essence by its game name, with the ability below it; it wakes once built.</summary>
        private static Quintessence NewEssence(string name, Ability ability = null)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            Quintessence q = go.AddComponent<Quintessence>();
            // With no ability, the essence has no child at all, as for ArchDemon, Sphinx or Imp.
            if (ability != null) NewChild<AbilityComponent>(q, "Ability").ability = ability;
            go.SetActive(true);
            return q;
        }

        /// <summary>
        /// Returns health before minus health after, so an extra hit or crit the attacker's
        /// abilities add within this one call is counted too, e.g. a 10 hit plus a 40 extra hit
        /// returns 50.
        /// </summary>
        private static double Hit(Character attacker, Character victim, double amount,
            Damage.MotionType motion = Damage.MotionType.Basic, Damage.Attribute attribute = Damage.Attribute.Physical)
        {
            double before = victim.health.currentHealth;
            var d = new Damage(attacker, amount, attribute, Damage.AttackType.Melee, motion);
            // The damage goes by ref, so abilities can change it during the attack.
            attacker.TryAttackCharacter(Game.TargetOf(victim), ref d);
            return before - victim.health.currentHealth;
        }

        /// <summary>
        /// Only x is set; tests compare these x positions with collider radii, e.g. 2.5 against a
        /// radius of 1.5.
        /// </summary>
        private static Character MonsterAt(float x, double health = 1000, Character.Type type = Character.Type.TrashMob)
        {
            Character c = Game.NewMonster(health: health, type: type);
            c.transform.position = new Vector3(x, 0, 0);
            return c;
        }

        /// <summary>
        /// The count read from here is how many of that inscription the synergy holds.
        /// </summary>
        private static Inscription InscriptionOf(Character player, Inscription.Key key) =>
            player.playerComponents.inventory.synergy.inscriptions[key];

        /// <summary>
        /// True for either status, so the slash test passes whichever of the two the slash leaves.
        /// </summary>
        private static bool Wounded(Character c) =>
            c.status.IsApplying(CharacterStatus.Kind.Wound) || c.status.IsApplying(CharacterStatus.Kind.Bleed);

        [Fact]
        public void J20_GlacierBreakerExtraHitGrowsPerAbsoluteZeroAndBasicHitsFreeze()
        {
            Character player = Game.NewPlayer();
            Character frozen = MonsterAt(0), other = MonsterAt(0, health: 1e9);
            var extra = new AdditionalHitByTargetStatus();
            Set(extra, "_targetStatus", CharacterStatus.Kind.Freeze);
            // _additionalHit is a nested object, so its multiplier is reached by Get and then Set
            // one level down.
            Set(Get(extra, "_additionalHit"), "_damageMultiplier", 2f);
            Item glacier = NewItem("GlacierBreaker", extra);
            // Both keywords are AbsoluteZero, so this one item counts two of that inscription once
            // UpdateSynergy runs.
            glacier.keyword1 = glacier.keyword2 = Inscription.Key.AbsoluteZero;
            Equip(player, glacier);
            player.playerComponents.inventory.UpdateSynergy();
            Game.Run(1.1f);

            // Two Absolute Zero: the extra magic hit is x2 x (1 + 2 x 50%) = x4 of the hit.
            player.GiveStatus(frozen, new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Freeze));
            // A skill hit is used; the test below shows skill hits never freeze. The 10 hit plus
            // an extra hit of 10 x 4 = 40 gives 50, to 6 decimals.
            Assert.Equal(10 + 40, Hit(player, frozen, 10, Damage.MotionType.Skill), 6);

            // Basic hits of 1 repeat until a freeze lands, at most 400 times, so a chance that
            // never fires ends the loop; 1e9 health keeps the monster alive throughout.
            for (int i = 0; i < 400 && !other.status.freezed; i++) Hit(player, other, 1);
            Assert.True(other.status.freezed);
        }

        [Fact]
        public void J21_DawnItemAddsItsInscriptionAndAttackPerStackUntilDropped()
        {
            Character player = Game.NewPlayer();
            Item dawn = NewItem("DawnOfTheFrostMoon");
            dawn.keyword1 = Inscription.Key.MagicTool;
            Equip(player, dawn);
            // One Dawn with a single MagicTool keyword must read a count of 2, its own keyword
            // plus the one it adds, and a magic attack of 1.4.
            Assert.Equal(2, InscriptionOf(player, Inscription.Key.MagicTool).count);
            Assert.Equal(1.4, player.stat.GetFinal(Stat.Kind.MagicAttackDamage), 6);

            // A second copy: dropping one leaves the other's level and buff in place.
            Item copy = NewItem("DawnOfTheFrostMoon");
            copy.keyword1 = Inscription.Key.MagicTool;
            Equip(player, copy);
            Assert.Equal(4, InscriptionOf(player, Inscription.Key.MagicTool).count);
            // Drop(1) takes the copy out of slot 1, and OnDropped is called by hand so the copy's
            // drop logic runs; the first Dawn's count of 2 and its 1.4 must survive it.
            player.playerComponents.inventory.item.Drop(1);
            copy.OnDropped();
            Assert.Equal(2, InscriptionOf(player, Inscription.Key.MagicTool).count);
            Assert.Equal(1.4, player.stat.GetFinal(Stat.Kind.MagicAttackDamage), 6);

            // Dropping the last Dawn must clear both: count 0 and magic attack back to 1.0.
            player.playerComponents.inventory.item.Drop(0);
            dawn.OnDropped();
            Assert.Equal(0, InscriptionOf(player, Inscription.Key.MagicTool).count);
            Assert.Equal(1.0, player.stat.GetFinal(Stat.Kind.MagicAttackDamage), 6);
        }

        [Fact]
        public void J22_PrismExplosionDropsAnExtraPartWithTheManatechReduction()
        {
            Character player = Game.NewPlayer();
            var prefab = new GameObject("ManatechPart");
            // The part prefab carries a PoolObject beside DroppedManatechPart; the same part is
            // set on both the Manatech object and the explosion.
            prefab.AddComponent<PoolObject>();
            DroppedManatechPart part = prefab.AddComponent<DroppedManatechPart>();
            Manatech manatech = new GameObject("Manatech").AddComponent<Manatech>();
            Set(manatech, "_manatechPart", part);
            // 2 is the reduction at least one spawned part must carry, checked below.
            Set(manatech, "_cooldownReducingAmount", 2f);
            Item prism = NewItem("MultidimensionalPrism");
            DropManatechPart explosion = NewChild<DropManatechPart>(prism, "Explosion");
            Set(explosion, "_manatechPart", part);
            Equip(player, prism);

            // Parts are counted first, so the assert checks a growth of exactly two from one Run:
            // the explosion's part plus the extra one.
            int before = Object.FindObjectsOfType<DroppedManatechPart>().Length;
            explosion.Run(player);
            DroppedManatechPart[] parts = Object.FindObjectsOfType<DroppedManatechPart>();
            Assert.Equal(before + 2, parts.Length);
            Assert.Contains(parts, p => p.cooldownReducingAmount == 2f);
        }

        [Fact]
        public void J23_BloomingShardsStatusChance20AndShardSlashesWound()
        {
            Character player = Game.NewPlayer();
            Character monster = MonsterAt(0, health: 1e9);
            Item bloom = NewItem("HorribleBladeShards_2");
            ApplyStatus wound = NewChild<ApplyStatus>(bloom, "Wound");
            Set(wound, "_status", new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Wound));
            // _chance starts at 10. One Run while the item is held must leave it at 20, and the
            // non-holder test checks it stays 10.
            Set(wound, "_chance", 10);
            Equip(player, bloom);
            wound.Run(player, monster);
            Assert.Equal(20, Get(wound, "_chance"));

            Item shards = NewItem("HorribleBladeShards");
            var slashGo = new GameObject("HorribleBladeShards_Slash");
            // The slash stays inactive until its collider and detector fields are set, so
            // SweepAttack wakes with them in place.
            slashGo.SetActive(false);
            slashGo.transform.SetParent(shards.transform, false);
            CircleCollider2D range = slashGo.AddComponent<CircleCollider2D>();
            // Radius 10 covers the victim placed at x 1.
            range.radius = 10;
            SweepAttack slash = slashGo.AddComponent<SweepAttack>();
            object detector = Get(slash, "_collisionDetector");
            Set(detector, "_collider", range);
            // The detector is a nested object inside SweepAttack; a layerMask of -1 sets every
            // bit, so the filter admits all layers.
            Set(detector, "_filter", new ContactFilter2D { layerMask = -1 });
            slashGo.SetActive(true);
            Equip(player, shards);
            Character victim = MonsterAt(1, health: 1e9);
            // Slashes repeat, with StandIn.Step between them, until Wound or Bleed appears, at
            // most 400 times.
            for (int i = 0; i < 400 && !Wounded(victim); i++) { slash.Run(player); StandIn.Step(); }
            Assert.True(Wounded(victim));
        }

        [Fact]
        public void J24_DoomsdayStacksMagicDamageAsWellAsPhysical()
        {
            Character player = Game.NewPlayer();
            Character monster = MonsterAt(0);
            var doomsday = new Doomsday();
            Equip(player, "Doomsday", doomsday);
            Hit(player, monster, 10, attribute: Damage.Attribute.Magic);
            Hit(player, monster, 5);
            // Magic 10 and then physical 5 must both add to _stackedDamage: 10 + 5 = 15, read from
            // the player's instance of the ability.
            Assert.Equal(15.0, (double)Get(player.ability.GetInstance(doomsday), "_stackedDamage"), 6);
        }

        [Fact]
        public void J25_ChosenThiefMarksTargetsBelowFullHealthAndMarkedTargetsTakeCrits()
        {
            Character player = Game.NewPlayer();
            Character monster = MonsterAt(0, health: 100);
            // 50 of 100 health puts the target below full before the first hit.
            monster.health.SetCurrentHealth(50);
            Equip(player, "TheChosenThiefsTwinSwords", new ChosenThiefDaggers());
            Hit(player, monster, 1);
            // The first hit of 1 marks the target; the next hit of 10 must crit, losing 10 x 1.5 =
            // 15.
            Assert.Equal(10 * 1.5, Hit(player, monster, 10), 6);
        }

        [Fact]
        public void J26_CircletTriggersOnAnyDamageTaken()
        {
            Character player = Game.NewPlayer();
            Character monster = MonsterAt(0);
            var circlet = new ChosenHerosCirclet();
            // The trigger is set at 15% health, yet a hit of only 1 must turn canUse false, so any
            // damage taken triggers it.
            Set(circlet, "_triggerHealthPercent", 0.15f);
            Set(circlet, "_fortitudeTime", 10f);
            Set(circlet, "_fortitudeCooldownTime", 60f);
            var instance = (ChosenHerosCirclet.Instance)player.ability.Add(circlet);
            Assert.True(instance.canUse);
            Hit(monster, player, 1);
            Assert.False(instance.canUse);
        }

        [Fact]
        public void J27_BeastKingMarkLastsThreeHits()
        {
            Character player = Game.NewPlayer();
            // NewPlayer must have stored this very player in the patch's static _player field.
            Assert.Same(player, Patch_ManeOfBeastKing._player);
            Character monster = MonsterAt(0);
            Equip(player, "ManeOfBeastKing");
            var mark = new ManeOfBeastKing.Debuff();
            monster.ability.Add(mark);
            // The mark must survive hits 1 and 2 and be gone after hit 3: hit < 3 gives true,
            // true, false.
            for (int hit = 1; hit <= 3; hit++)
            {
                Hit(player, monster, 1);
                Assert.Equal(hit < 3, monster.ability.Contains(mark));
            }
        }

        [Fact]
        public void J28_ApproachingDeathDoublesPoisonRangeAndFogAndFangLineGrowsPerPoisoning()
        {
            Character player = Game.NewPlayer();
            Item death = NewItem("ApproachingDeath");
            death.keyword1 = death.keyword2 = Inscription.Key.Poisoning;
            Equip(player, death);
            player.playerComponents.inventory.UpdateSynergy();

            // The attack sits two levels below an object named Poisoning under the player; the
            // non-holder test puts it directly on such an object.
            var poisoning = new GameObject("Poisoning");
            poisoning.transform.SetParent(player.transform, false);
            var attackGo = new GameObject("PoisonRange");
            attackGo.transform.SetParent(poisoning.transform, false);
            CircleCollider2D range = attackGo.AddComponent<CircleCollider2D>();
            range.radius = 1.5f;
            InstantAttack attack = attackGo.AddComponent<InstantAttack>();
            Set(attack, "_range", range);
            // At x 2.5 the monster lies beyond radius 1.5 but within 1.5 x 2 = 3. It must take
            // damage, while the collider must read 1.5 again afterwards, so the doubling is not
            // left on it.
            Character reached = MonsterAt(2.5f);
            attack.Run(player);
            Assert.True(reached.health.currentHealth < 1000);
            Assert.Equal(1.5f, range.radius);

            NewChild<SpawnEffect>(poisoning.transform, "Fog").Run(player);
            // A SpawnEffect under Poisoning must leave one object named Effect with an x scale of
            // 2; Single also fails if there are several.
            Assert.Equal(2f, Object.FindObjectsOfType<GameObject>().Single(g => g.name == "Effect").transform.localScale.x, 5);

            // Two Poisoning: execution line 10% + 2 x 5% = 20%.
            Equip(player, "ChimerasFang", new ChimerasFang());
            Character prey = MonsterAt(0, health: 100);
            // At 20 of 100 health, a hit of 1 leaves 19%, under the line, so the prey must die.
            prey.health.SetCurrentHealth(20);
            Hit(player, prey, 1);
            Assert.True(prey.health.dead);
        }

        [Fact]
        public void J29_DecadenceZoneGivesCritDamagePerCopyWhileStandingInIt()
        {
            Character player = Game.NewPlayer();
            // Two copies with no abilities; the crit bonus is counted per copy.
            Equip(player, "DecadenceSword");
            Equip(player, "DecadenceSword");
            var zone = new ModifyDamage();
            // A ModifyDamage with an extra critical chance of 1e6 is added as the zone ability the
            // player stands in.
            Set(zone, "_extraCriticalChance", 1e6f);
            player.ability.Add(zone);
            Game.Run(1.1f);
            // With two copies in the zone, crit damage must read 1.6, to 5 decimals.
            Assert.Equal(1.6, player.stat.GetFinal(Stat.Kind.CriticalDamage), 5);

            // Removing the zone ability and running another second must bring crit damage back to
            // 1.0.
            player.ability.Remove(zone);
            Game.Run(1.1f);
            Assert.Equal(1.0, player.stat.GetFinal(Stat.Kind.CriticalDamage), 6);
        }

        [Fact]
        public void J38_EssenceDamageCanCritAndCarriedEssencesGiveTheirBonus()
        {
            Character player = Game.NewPlayer();
            Quintessence archDemon = NewEssence("ArchDemon");
            // The essence is parented under the quintessence inventory and added to its items
            // list, so it is carried but never used; carrying it must give magic attack 1.2.
            archDemon.transform.SetParent(player.playerComponents.inventory.quintessence.transform, false);
            player.playerComponents.inventory.quintessence.items.Add(archDemon);
            Game.Run(1.1f);
            Assert.Equal(1.2, player.stat.GetFinal(Stat.Kind.MagicAttackDamage), 6);

            // criticalChance 1 on magic damage with the Quintessence motion; Evaluate(false) must
            // make it critical, so essence damage is not barred from crits.
            var d = new Damage(player, 10, Damage.Attribute.Magic, Damage.AttackType.Additional, Damage.MotionType.Quintessence) { criticalChance = 1 };
            d.Evaluate(false);
            Assert.True(d.critical);
        }

        [Fact]
        public void J40_SphinxAddsOneDuelAndOneExecution()
        {
            Character player = Game.NewPlayer();
            // The essence is only added to the items list, and UpdateSynergy recounts, giving one
            // Duel and one Execution.
            player.playerComponents.inventory.quintessence.items.Add(NewEssence("Sphinx"));
            player.playerComponents.inventory.UpdateSynergy();
            Assert.Equal(1, InscriptionOf(player, Inscription.Key.Duel).count);
            Assert.Equal(1, InscriptionOf(player, Inscription.Key.Execution).count);
        }

        [Fact]
        public void J41_TrollCoolsDown25sWithA10sEffectAndDwarfPromotesAfter100()
        {
            // The effect starts with a duration of 5. After Use, the essence must show a remaining
            // cooldown of 25 and the effect a duration of 10.
            var effect = new ModifyDamage { duration = 5f };
            Quintessence troll = NewEssence("Troll", effect);
            troll.Use();
            Assert.Equal(25f, troll.cooldown.time.remainTime);
            Assert.Equal(10f, effect.duration);

            var dwarf = new Dwarf();
            // Building the Dwarf essence alone, with no Use, must set _attackCountToPromote to
            // 100.
            NewEssence("Dwarf", dwarf);
            Assert.Equal(100, Get(dwarf, "_attackCountToPromote"));
        }

        [Fact]
        public void J42_ImpEssenceBurnsEnemiesWithinTheRadius()
        {
            Character player = Game.NewPlayer();
            // Monsters at x 2 and x 4: the burn must reach the near one only, and never the
            // player.
            Character near = MonsterAt(2), far = MonsterAt(4);
            Quintessence imp = NewEssence("Imp");
            // The owner is set before Use, which is pressed once with no cooldown set.
            imp.owner = player;
            imp.Use();
            Assert.True(near.status.IsApplying(CharacterStatus.Kind.Burn));
            Assert.False(far.status.IsApplying(CharacterStatus.Kind.Burn));
            Assert.False(player.status.IsApplying(CharacterStatus.Kind.Burn));
        }
        /// <summary>
        /// The same setups with no item held: each effect must stay at what the game gives on its
        /// own.
        /// </summary>
        [Fact]
        public void NonHolder_ShardsChanceManeMarkAndPoisonRangeStayVanilla()
        {
            Character player = Game.NewPlayer();
            Character monster = MonsterAt(0);
            Game.Run(1.1f);

            // The object has the item's name but is never equipped, so the chance must stay 10
            // after Run.
            var bloom = new GameObject("HorribleBladeShards_2");
            ApplyStatus wound = NewChild<ApplyStatus>(bloom.transform, "Wound");
            Set(wound, "_chance", 10);
            wound.Run(player, monster);
            Assert.Equal(10, Get(wound, "_chance"));

            var mark = new ManeOfBeastKing.Debuff();
            monster.ability.Add(mark);
            // Without the mane, one hit must already remove the mark.
            Hit(player, monster, 1);
            Assert.False(monster.ability.Contains(mark));

            var attackGo = new GameObject("Poisoning");
            attackGo.transform.SetParent(player.transform, false);
            CircleCollider2D range = attackGo.AddComponent<CircleCollider2D>();
            range.radius = 1.5f;
            InstantAttack attack = attackGo.AddComponent<InstantAttack>();
            Set(attack, "_range", range);
            Character beyond = MonsterAt(2.5f);
            attack.Run(player);
            // The attack sits directly on a Poisoning object with radius 1.5, so the monster at
            // 2.5 keeps all 1000 health.
            Assert.Equal(1000, beyond.health.currentHealth);
        }

        [Fact]
        public void GlacierBreaker_SkillHitsNeverFreezeAndDroppingItUndoesHitAndFreeze()
        {
            Character player = Game.NewPlayer();
            Character frozen = MonsterAt(0), other = MonsterAt(0, health: 1e9);
            var extra = new AdditionalHitByTargetStatus();
            Set(extra, "_targetStatus", CharacterStatus.Kind.Freeze);
            Set(Get(extra, "_additionalHit"), "_damageMultiplier", 2f);
            Item glacier = Equip(player, "GlacierBreaker", extra);
            Game.Run(1.1f);
            // 300 skill hits of 1 on a monster with 1e9 health: none may freeze.
            for (int i = 0; i < 300; i++) Hit(player, other, 1, Damage.MotionType.Skill);
            Assert.False(other.status.freezed);

            // Drop and OnDropped as the game does, then another second.
            player.playerComponents.inventory.item.Drop(0);
            glacier.OnDropped();
            Game.Run(1.1f);
            player.GiveStatus(frozen, new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Freeze));
            // After the drop, the extra hit must be back to a plain x2: 10 + 2 x 10 = 30. Basic
            // hits must no longer freeze.
            Assert.Equal(10 + 20, Hit(player, frozen, 10, Damage.MotionType.Skill), 6);
            for (int i = 0; i < 300; i++) Hit(player, other, 1);
            Assert.False(other.status.freezed);
        }

        [Fact]
        public void ChimerasFang_LineCountsAtMostFourPoisoningAndBossesGetTheSameBonus()
        {
            Character player = Game.NewPlayer();
            // Three items, each with two Poisoning keywords, give six before ChimerasFang is
            // added.
            for (int i = 0; i < 3; i++)
            {
                Item poison = NewItem("Poison" + i);
                poison.keyword1 = poison.keyword2 = Inscription.Key.Poisoning;
                Equip(player, poison);
            }
            Equip(player, "ChimerasFang", new ChimerasFang());
            player.playerComponents.inventory.UpdateSynergy();

            // Six Poisoning count as four: the boss line is 5% + 20% = 25%.
            Character survivor = MonsterAt(0, health: 100, type: Character.Type.Boss);
            Character executed = MonsterAt(0, health: 100, type: Character.Type.Boss);
            // After a hit of 1 the survivor has 26 and must live, while the other has 25 and
            // reaches the 25% line, so it must die.
            survivor.health.SetCurrentHealth(27);
            executed.health.SetCurrentHealth(26);
            Hit(player, survivor, 1);
            Hit(player, executed, 1);
            Assert.False(survivor.health.dead);
            Assert.True(executed.health.dead);
        }

        [Fact]
        public void ChosenThief_MarkedTargetCritsOnlyFromThePlayerSideAndOnlyFor10s()
        {
            Character player = Game.NewPlayer();
            Character monster = MonsterAt(0, health: 1000), foe = MonsterAt(0);
            // 500 of 1000 health is below full, so the player's first hit marks the target.
            monster.health.SetCurrentHealth(500);
            Equip(player, "TheChosenThiefsTwinSwords", new ChosenThiefDaggers());
            Hit(player, monster, 1);
            // Another monster hitting the marked target deals a plain 10, with no crit.
            Assert.Equal(10, Hit(foe, monster, 10), 6);

            // After 10.1 seconds the mark has lapsed, so even the player's 10 hit stays 10.
            Game.Run(10.1f);
            Assert.Equal(10, Hit(player, monster, 10), 6);
        }

        [Fact]
        public void ImpEssence_PressedOnCooldownOrAnotherEssenceBurnsNothing()
        {
            Character player = Game.NewPlayer();
            Quintessence imp = NewEssence("Imp"), goblin = NewEssence("Goblin");
            imp.owner = goblin.owner = player;
            // _cooldownTime belongs to the nested cooldown object, set to 10 so the first Use
            // starts it.
            Set(imp.cooldown, "_cooldownTime", 10f);
            imp.Use();
            // The monster is made after the first Use, so only the second Use, still on cooldown,
            // or the Goblin's Use could burn it; neither may.
            Character late = MonsterAt(1);
            imp.Use();
            goblin.Use();
            Assert.False(late.status.IsApplying(CharacterStatus.Kind.Burn));
        }
    }
}
