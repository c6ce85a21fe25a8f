// Stand-in for the game (not the real game), written from the plug-in's callers.
using System.Collections.Generic;
using System;
using Characters.Operations;
using UnityEngine;

namespace Characters.Abilities.Items
{
    // The beacon's pillar: Attack hits a target for its owner.
    public partial class VictorBeacon : Ability
    {
        private Character _owner;

        private double _damage = 10;

        [SerializeField] private VictorBeaconBurning _burning;

        [SerializeField] private CharacterOperation.Subcomponents _onIgnite = new CharacterOperation.Subcomponents();

        public void Initialize(Character owner)
        {
            _owner = owner;
        }

        public void Attack(Character target)
        {
            if (_owner == null || target == null) return;
            Damage damage = new Damage(_owner, _damage, Damage.Attribute.Magic, Damage.AttackType.Additional, Damage.MotionType.Item, "VictorBeacon");
            if (target.health != null) target.health.TakeDamage(ref damage);
        }

        public override IAbilityInstance CreateInstance(Character owner)
        {
            _owner = owner;
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<VictorBeacon>
        {
            public Instance(Character owner, VictorBeacon ability) : base(owner, ability) { }
        }
    }

    // Two states that swap: A gives _statOnA, B gives _statOnB.
    public partial class OmenManaCycle : Ability
    {
        private Stat.Values _statOnA = new Stat.Values();

        private Stat.Values _statOnB = new Stat.Values();

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<OmenManaCycle>
        {
            public Instance(Character owner, OmenManaCycle ability) : base(owner, ability) { }

            public bool isB { get; private set; }

            protected override void OnAttach()
            {
                isB = false;
                owner.stat.AttachValues(ability._statOnA);
            }

            protected override void OnDetach()
            {
                owner.stat.DetachValues(ability._statOnA);
                owner.stat.DetachValues(ability._statOnB);
            }

            // Flips the state.
            public override void Refresh()
            {
                owner.stat.DetachValues(isB ? ability._statOnB : ability._statOnA);
                isB = !isB;
                owner.stat.AttachValues(isB ? ability._statOnB : ability._statOnA);
            }
        }
    }

    // A hit of more than _triggerHealthPercent of the owner's maximum health gives the owner
    // fortitude for _fortitudeTime, then the circlet cools down for _fortitudeCooldownTime.
    public partial class ChosenHerosCirclet : Ability
    {
        [SerializeField] private float _triggerHealthPercent;

        [SerializeField] private float _fortitudeTime;

        [SerializeField] private float _fortitudeCooldownTime;

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<ChosenHerosCirclet>
        {
            private float _remainFortitudeTime;

            private float _remainCooldownTime;

            public Instance(Character owner, ChosenHerosCirclet ability) : base(owner, ability) { }

            public bool canUse => _remainCooldownTime <= 0f;

            protected override void OnAttach()
            {
                owner.health.onTookDamage += OnOwnerTookDamage;
            }

            protected override void OnDetach()
            {
                owner.health.onTookDamage -= OnOwnerTookDamage;
            }

            public override void UpdateTime(float deltaTime)
            {
                base.UpdateTime(deltaTime);
                _remainFortitudeTime -= deltaTime;
                _remainCooldownTime -= deltaTime;
            }

            private void OnOwnerTookDamage(in Damage originalDamage, in Damage tookDamage, double damageDealt)
            {
                if (canUse && damageDealt > owner.health.maximumHealth * ability._triggerHealthPercent) AttachBuff();
            }

            private void AttachBuff()
            {
                _remainFortitudeTime = ability._fortitudeTime;
                _remainCooldownTime = ability._fortitudeCooldownTime;
            }
        }
    }

    public partial class ChosenWarriorsArmor : Ability
    {
        [SerializeField] private float _maxAmount;

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<ChosenWarriorsArmor>
        {
            public Instance(Character owner, ChosenWarriorsArmor ability) : base(owner, ability) { }
        }
    }

    public partial class OldSpellBookCover : Ability
    {
        [SerializeField] private float _stackForUpgrade;

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<OldSpellBookCover>
        {
            public Instance(Character owner, OldSpellBookCover ability) : base(owner, ability) { }
        }
    }

    public partial class StigmaLeg : Ability
    {
        [SerializeField] private Debuff _debuff = new Debuff();

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        // The mark put on a hit enemy, with its additional hit damage.
        [System.Serializable]
        public partial class Debuff
        {
            [SerializeField] private CustomFloat _additionalHitDamage = new CustomFloat();
        }

        public partial class Instance : AbilityInstance<StigmaLeg>
        {
            public Instance(Character owner, StigmaLeg ability) : base(owner, ability) { }
        }
    }

    public partial class SylphidsWing : Ability
    {
        [SerializeField] private int _cycle;

        [SerializeField] private OperationInfo.Subcomponents _operations = new OperationInfo.Subcomponents();

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<SylphidsWing>
        {
            public Instance(Character owner, SylphidsWing ability) : base(owner, ability) { }
        }
    }

    public partial class FrostGiantsLeather : Ability
    {
        [SerializeField] private float _buffTime;

        [SerializeField] private float _cooldownTime;

        [SerializeField] private float _shieldTime;

        [SerializeField] private float _shieldAmount;

        [SerializeField] private float _maxShieldAmount;

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<FrostGiantsLeather>
        {
            public Instance(Character owner, FrostGiantsLeather ability) : base(owner, ability) { }
        }
    }

    public partial class BoneOfSpeedComponent : AbilityComponent
    {
    }

    // The bone's ability; _baseDamage is the base damage of its hit (the hit is not simulated).
    public partial class BoneOfSpeed : Ability
    {
        [SerializeField] private double _baseDamage;

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<BoneOfSpeed>
        {
            public Instance(Character owner, BoneOfSpeed ability) : base(owner, ability) { }
        }
    }

    public partial class ManeOfBeastKing
    {
        // The mark left on a bearer: it goes away when the bearer is hit.
        public partial class Debuff : Ability
        {
            public override IAbilityInstance CreateInstance(Character owner)
            {
                return new Instance(owner, this);
            }

            public partial class Instance : AbilityInstance<Debuff>
            {
                public Instance(Character owner, Debuff ability) : base(owner, ability) { }

                protected override void OnAttach()
                {
                    owner.health.onTookDamage += OnTookDamage;
                }

                protected override void OnDetach()
                {
                    owner.health.onTookDamage -= OnTookDamage;
                }

                private void OnTookDamage(in Damage originalDamage, in Damage tookDamage, double damageDealt)
                {
                    owner.ability.Remove(ability);
                }
            }
        }
    }

    // Marks the full-health targets the owner hits; the marks are dropped when a map loads.
    public partial class ChosenThiefDaggers : Ability
    {
        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<ChosenThiefDaggers>
        {
            private readonly HashSet<Character> _targets = new HashSet<Character>();

            public Instance(Character owner, ChosenThiefDaggers ability) : base(owner, ability) { }

            protected override void OnAttach()
            {
                owner.onGiveDamage.Add(0, HandleOnGiveDamage);
                owner.onGaveDamage += HandleOnGaveDamage;
            }

            protected override void OnDetach()
            {
                owner.onGiveDamage.Remove(HandleOnGiveDamage);
                owner.onGaveDamage -= HandleOnGaveDamage;
            }

            private bool HandleOnGiveDamage(ITarget target, ref Damage damage)
            {
                Character character = target?.character;
                if (character != null && character.health != null && character.health.percent >= 1) _targets.Add(character);
                return false;
            }

            // What the marked targets suffer when hit (the daggers' own effect) is not simulated.
            private void HandleOnGaveDamage(ITarget target, in Damage originalDamage, in Damage gaveDamage, double damageDealt)
            {
            }

            private void LevelManager_onMapLoaded()
            {
                _targets.Clear();
            }
        }
    }

    public partial class BoneOfMana : Ability
    {
        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<BoneOfMana>
        {
            public Instance(Character owner, BoneOfMana ability) : base(owner, ability) { }
        }
    }

    // The operations of the bone, one list per tier.
    public partial class BoneOfManaComponent : AbilityComponent<BoneOfMana>
    {
        [SerializeField] private CharacterOperation.Subcomponents _operation0 = new CharacterOperation.Subcomponents();

        [SerializeField] private CharacterOperation.Subcomponents _operation1 = new CharacterOperation.Subcomponents();

        [SerializeField] private CharacterOperation.Subcomponents _operation2 = new CharacterOperation.Subcomponents();
    }

    // The burning left by the beacon: up to _maxStack stacks, _explosion runs on them.
    public partial class VictorBeaconBurning : Ability
    {
        [SerializeField] private int _maxStack;

        [SerializeField] private CharacterOperation.Subcomponents _explosion = new CharacterOperation.Subcomponents();

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<VictorBeaconBurning>
        {
            public Instance(Character owner, VictorBeaconBurning ability) : base(owner, ability) { }
        }
    }
}
