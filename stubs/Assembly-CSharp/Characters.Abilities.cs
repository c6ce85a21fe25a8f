// Stand-in for the game (not the real game), written from the plug-in's callers.
using System.Collections.Generic;
using System;
using Characters.Abilities.Items;
using Characters.Abilities.Triggers;
using Characters.Abilities;
using Characters.Gear.Weapons;
using Characters.Marks;
using Characters.Operations;
using Characters.Player;
using UnityEngine;

namespace Characters.Abilities
{
    public partial interface IAbility
    {
        float duration { get; }

        int iconPriority { get; }

        bool removeOnSwapWeapon { get; }

        void Initialize();

        IAbilityInstance CreateInstance(Character owner);
    }

    public partial interface IAbilityInstance
    {
        Character owner { get; }

        IAbility ability { get; }

        float remainTime { get; set; }

        bool attached { get; }

        Sprite icon { get; }

        float iconFillAmount { get; }

        bool iconFillInversed { get; }

        bool iconFillFlipped { get; }

        int iconStacks { get; }

        bool expired { get; }

        void UpdateTime(float deltaTime);

        void Refresh();

        void Attach();

        void Detach();
    }

    public abstract partial class Ability : IAbility
    {
        protected float _duration;

        protected int _iconPriority;

        protected bool _removeOnSwapWeapon;

        protected Sprite _defaultIcon;

        [SerializeField] protected FX.EffectInfo _loopEffect;

        public virtual float duration { get { return _duration; } set { _duration = value; } }

        public int iconPriority => _iconPriority;

        public bool removeOnSwapWeapon => _removeOnSwapWeapon;

        public Sprite defaultIcon { get { return _defaultIcon; } set { _defaultIcon = value; } }

        public bool iconFillInversed { get; set; }

        public virtual void Initialize() { }

        public abstract IAbilityInstance CreateInstance(Character owner);
    }

    public abstract partial class AbilityInstance : IAbilityInstance
    {
        public readonly Character owner;

        public readonly IAbility ability;

        protected AbilityInstance(Character owner, IAbility ability)
        {
            this.owner = owner;
            this.ability = ability;
        }

        Character IAbilityInstance.owner => owner;

        IAbility IAbilityInstance.ability => ability;

        public float remainTime { get; set; }

        public bool attached { get; private set; }

        public virtual Sprite icon => (ability as Ability)?.defaultIcon;

        public virtual float iconFillAmount => 0f;

        public virtual bool iconFillInversed => false;

        public virtual bool iconFillFlipped => false;

        public virtual int iconStacks => 0;

        public virtual bool expired => remainTime <= 0f;

        public virtual void UpdateTime(float deltaTime)
        {
            remainTime -= deltaTime;
        }

        public virtual void Refresh()
        {
            remainTime = ability.duration > 0 ? ability.duration : float.PositiveInfinity;
        }

        public void Attach()
        {
            attached = true;
            remainTime = ability.duration > 0 ? ability.duration : float.PositiveInfinity;
            OnAttach();
        }

        public void Detach()
        {
            attached = false;
            OnDetach();
        }

        protected virtual void OnAttach() { }

        protected virtual void OnDetach() { }
    }

    public abstract partial class AbilityInstance<T> : AbilityInstance where T : IAbility
    {
        public new readonly T ability;

        protected AbilityInstance(Character owner, T ability) : base(owner, ability)
        {
            this.ability = ability;
        }
    }

    // A component that gives its owner one ability.
    public partial class AbilityComponent : MonoBehaviour
    {
        [SerializeField] protected Ability _ability;

        public Ability ability
        {
            get { return _ability; }
            set { _ability = value; }
        }
    }

    // Multiplies the owner's damage of the motion types in _attackTypes and the attack types in
    // _damageTypes by _damagePercent while attached.
    public partial class ModifyDamage : Ability
    {
        private float _extraCriticalChance;

        [SerializeField] private float _damagePercent = 1f;

        [SerializeField] private MotionTypeBoolArray _attackTypes = new MotionTypeBoolArray();

        [SerializeField] private AttackTypeBoolArray _damageTypes = new AttackTypeBoolArray();

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<ModifyDamage>
        {
            public Instance(Character owner, ModifyDamage ability) : base(owner, ability) { }

            protected override void OnAttach()
            {
                owner.onGiveDamage.Add(0, OnGiveDamage);
            }

            protected override void OnDetach()
            {
                owner.onGiveDamage.Remove(OnGiveDamage);
            }

            private bool OnGiveDamage(ITarget target, ref Damage damage)
            {
                if (ability._attackTypes[damage.motionType] && ability._damageTypes[damage.attackType])
                    damage.percentMultiplier *= ability._damagePercent;
                return false;
            }
        }
    }

    // Brings the owner back to life when it dies, with its health full.
    public partial class Revive : Ability
    {
        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<Revive>
        {
            public Instance(Character owner, Revive ability) : base(owner, ability) { }

            protected override void OnAttach()
            {
                owner.health.onDied += ReviveOwner;
            }

            protected override void OnDetach()
            {
                owner.health.onDied -= ReviveOwner;
            }

            public void ReviveOwner()
            {
                owner.health.Revive();
            }
        }
    }

    public partial class ChangeActionComponent : AbilityComponent
    {
    }

    // Holds the ability component a gear gives its owner; attaching it is left to subclasses.
    public partial class AbilityAttacher : MonoBehaviour
    {
        [SerializeField] protected AbilityComponent _abilityComponent;

        private AbilityComponent[] _components;

        // The attachers held by a gear, under one container object.
        [Serializable]
        public partial class Subcomponents
        {
            [SerializeField] private GameObject _container;

            [SerializeField] private AbilityAttacher[] _components = new AbilityAttacher[0];

            public AbilityAttacher[] components => _components;
        }
    }

    // When the owner hits a target that has the status, the target takes an additional magic hit.
    public partial class AdditionalHitByTargetStatus : Ability
    {
        [SerializeField] private CharacterStatus.Kind _targetStatus;

        [SerializeField] private HitInfo _additionalHit = new HitInfo();

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<AdditionalHitByTargetStatus>
        {
            public Instance(Character owner, AdditionalHitByTargetStatus ability) : base(owner, ability) { }

            protected override void OnAttach()
            {
                owner.onGaveDamage += OnOwnerGaveDamage;
            }

            protected override void OnDetach()
            {
                owner.onGaveDamage -= OnOwnerGaveDamage;
            }

            private void OnOwnerGaveDamage(ITarget target, in Damage originalDamage, in Damage gaveDamage, double damageDealt)
            {
                Character victim = target?.character;
                if (victim == null || victim.health == null || victim.health.dead) return;
                if (victim.status == null || !victim.status.IsApplying(ability._targetStatus)) return;
                Damage hit = new Damage(owner, gaveDamage.@base * ability._additionalHit.damageMultiplier, Damage.Attribute.Magic,
                    Damage.AttackType.Additional, gaveDamage.motionType, "AdditionalHitByTargetStatus");
                victim.health.TakeDamage(ref hit);
            }
        }
    }

    // Runs its operations on the owner each time its trigger fires.
    public partial class OperationByTrigger : Ability
    {
        [SerializeField] private float _cooldownTime;

        public CharacterOperation[] operations;

        [SerializeField] private TriggerComponent _trigger;

        public TriggerComponent trigger => _trigger;

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<OperationByTrigger>
        {
            public Instance(Character owner, OperationByTrigger ability) : base(owner, ability) { }

            private Trigger trigger => ability._trigger != null ? ability._trigger.trigger : null;

            // Raised by the trigger: runs every operation on the owner.
            private void OnTriggered()
            {
                if (ability.operations == null) return;
                foreach (CharacterOperation operation in ability.operations)
                    if (operation != null) operation.Run(owner);
            }

            protected override void OnAttach()
            {
                if (trigger == null) return;
                trigger.onTriggered += OnTriggered;
                trigger.Attach(owner);
            }

            protected override void OnDetach()
            {
                if (trigger == null) return;
                trigger.onTriggered -= OnTriggered;
                trigger.Detach();
            }
        }
    }

    public partial class HitBomb : Ability
    {
        [SerializeField] private float _hitDamageMultiplier;

        [SerializeField] private float _maxDamage;

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<HitBomb>
        {
            public Instance(Character owner, HitBomb ability) : base(owner, ability) { }
        }
    }

    public partial class ModifyTimeScale : Ability
    {
        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<ModifyTimeScale>
        {
            public Instance(Character owner, ModifyTimeScale ability) : base(owner, ability) { }
        }
    }

    public partial class ReduceCooldownAnotherSkill : Ability
    {
        [SerializeField] private float _amount;

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<ReduceCooldownAnotherSkill>
        {
            public Instance(Character owner, ReduceCooldownAnotherSkill ability) : base(owner, ability) { }
        }
    }

    public partial class ModifyDamageOnStatus : Ability
    {
        [SerializeField] private float _damagePercent;

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<ModifyDamageOnStatus>
        {
            public Instance(Character owner, ModifyDamageOnStatus ability) : base(owner, ability) { }
        }
    }

    // Gives the owner a shield of _amount while attached; a refresh gives the full amount again.
    // The shield is gone once hits have used it up.
    public partial class Shield : Ability
    {
        [SerializeField] private float _amount;

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<Shield>
        {
            public Instance(Character owner, Shield ability) : base(owner, ability) { }

            public override bool expired => base.expired || owner.health.GetShield(this) <= 0;

            protected override void OnAttach()
            {
                owner.health.SetShield(this, ability._amount);
            }

            protected override void OnDetach()
            {
                owner.health.SetShield(this, 0);
            }

            public override void Refresh()
            {
                base.Refresh();
                owner.health.SetShield(this, ability._amount);
            }
        }
    }

    public partial class AbilityComponent<T> : AbilityComponent where T : Ability
    {
        public T baseAbility => _ability as T;
    }

    public partial class ModifyDamageComponent : AbilityComponent<ModifyDamage>
    {
    }

    public partial class ModifyDamageStackable : Ability
    {
        [SerializeField] private float _damagePercentByStack;

        [SerializeField] private int _maxStack;

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<ModifyDamageStackable>
        {
            public Instance(Character owner, ModifyDamageStackable ability) : base(owner, ability)
            {
            }
        }
    }

    public partial class DamageMission : Ability
    {
        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<DamageMission>
        {
            public Instance(Character owner, DamageMission ability) : base(owner, ability)
            {
            }
        }
    }

    // Each critical hit the owner gives is followed by an additional hit of _additionalHit's attribute.
    public partial class AdditionalHit : Ability
    {
        private HitInfo _additionalHit;

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<AdditionalHit>
        {
            public Instance(Character owner, AdditionalHit ability) : base(owner, ability)
            {
            }

            protected override void OnAttach()
            {
                owner.onGaveDamage += OnGaveDamage;
            }

            protected override void OnDetach()
            {
                owner.onGaveDamage -= OnGaveDamage;
            }

            private void OnGaveDamage(ITarget target, in Damage originalDamage, in Damage gaveDamage, double damageDealt)
            {
                if (!gaveDamage.critical || gaveDamage.attackType == Damage.AttackType.Additional) return;
                if (ability._additionalHit == null) return;
                var hit = new Damage(owner, gaveDamage.@base, ability._additionalHit.attribute, Damage.AttackType.Additional, gaveDamage.motionType);
                owner.TryAttackCharacter(target, ref hit);
            }
        }
    }

    // The attacher of the beacon: its ability is the beacon itself rather than a component's.
    public partial class VictorBeaconAttacher : AbilityAttacher
    {
        [SerializeField] private VictorBeacon _ability;

        [SerializeField] private Ability _cooldownAbility;
    }

    // When the owner hits a character, gives it _status with a chance of _chance out of 100.
    public partial class ApplyStatusOnGaveDamage : Ability
    {
        private int _chance;

        private CharacterStatus.ApplyInfo _status;

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<ApplyStatusOnGaveDamage>
        {
            public Instance(Character owner, ApplyStatusOnGaveDamage ability) : base(owner, ability)
            {
            }

            protected override void OnAttach()
            {
                owner.onGaveDamage += OnGaveDamage;
            }

            protected override void OnDetach()
            {
                owner.onGaveDamage -= OnGaveDamage;
            }

            private void OnGaveDamage(ITarget target, in Damage originalDamage, in Damage gaveDamage, double damageDealt)
            {
                Character victim = target != null ? target.character : null;
                if (victim == null || UnityEngine.Random.Range(0, 100) >= ability._chance) return;
                owner.GiveStatus(victim, ability._status);
            }
        }
    }

    public partial class ModifyDamageByDistance : Ability
    {
        private float additionalCriticalChance;

        private float _additionalCriticalDamagePercentMultiplier;

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<ModifyDamageByDistance>
        {
            public Instance(Character owner, ModifyDamageByDistance ability) : base(owner, ability)
            {
            }
        }
    }

    // A hit with the key _key on a target carrying _mark is multiplied by _damagePercents[stack],
    // and uses the marks up.
    public partial class ModifyDamageByMarkCount : Ability
    {
        [SerializeField] private MarkInfo _mark;

        [SerializeField] private string _key;

        [SerializeField] private float[] _damagePercents = new float[0];

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<ModifyDamageByMarkCount>
        {
            public Instance(Character owner, ModifyDamageByMarkCount ability) : base(owner, ability)
            {
            }

            protected override void OnAttach()
            {
                owner.onGiveDamage.Add(0, OnGiveDamage);
            }

            protected override void OnDetach()
            {
                owner.onGiveDamage.Remove(OnGiveDamage);
            }

            private bool OnGiveDamage(ITarget target, ref Damage damage)
            {
                Character character = target != null ? target.character : null;
                if (character == null || character.mark == null || ability._mark == null) return false;
                if (damage.key != ability._key) return false;
                float stack = character.mark.GetStack(ability._mark);
                int index = (int)stack;
                if (index < ability._damagePercents.Length) damage.percentMultiplier *= ability._damagePercents[index];
                character.mark.ClearStack(ability._mark);
                return false;
            }
        }
    }
}
