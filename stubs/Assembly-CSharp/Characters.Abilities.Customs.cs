// Stand-in for the game (not the real game), written from the plug-in's callers.
using System;
using Characters.Gear.Weapons.Gauges;
using Characters.Gear.Weapons;
using UnityEngine;

namespace Characters.Abilities.Customs
{
    // Executes a target whose health is under the line after the owner hits it.
    public partial class ChimerasFang : Ability
    {
        private int _healthPercent = 10;

        private int _healthPercentForBoss = 5;

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<ChimerasFang>
        {
            public Instance(Character owner, ChimerasFang ability) : base(owner, ability) { }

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
                int line = victim.type == Character.Type.Boss ? ability._healthPercentForBoss : ability._healthPercent;
                if (victim.health.percent * 100 > line) return;
                Damage kill = new Damage(owner, victim.health.currentHealth, Damage.Attribute.Fixed, Damage.AttackType.Additional, Damage.MotionType.Item, "ChimerasFang");
                victim.health.TakeDamage(ref kill);
            }
        }
    }

    // Magic attack per stack; taking damage clears the stacks.
    public partial class ArchlichSoulLootingPassive : Ability, IAbilityInstance
    {
        private Stat.Values _statPerStack = new Stat.Values(new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.MagicAttackDamage, 0.02));

        private int _maxStack = 30;

        private int _stacks;

        private Stat.Values _stat;

        public Character owner { get; private set; }

        IAbility IAbilityInstance.ability => this;

        public float remainTime { get; set; }

        public bool attached { get; private set; }

        public Sprite icon => _defaultIcon;

        public float iconFillAmount => 0f;

        public bool iconFillFlipped => false;

        public int iconStacks => _stacks;

        public bool expired => false;

        public override void Initialize()
        {
            _stacks = 0;
            _stat = _statPerStack.Clone();
        }

        public override IAbilityInstance CreateInstance(Character owner)
        {
            this.owner = owner;
            if (_stat == null) Initialize();
            return this;
        }

        public void UpdateTime(float deltaTime) { }

        public void Refresh() { }

        public void Attach()
        {
            attached = true;
            owner.health.onTookDamage += OnTookDamage;
            UpdateStack();
        }

        public void Detach()
        {
            attached = false;
            owner.health.onTookDamage -= OnTookDamage;
            owner.stat.DetachValues(_stat);
        }

        private void OnTookDamage(in Damage originalDamage, in Damage tookDamage, double damageDealt)
        {
            if (damageDealt <= 0) return;
            _stacks = 0;
            UpdateStack();
        }

        private void UpdateStack()
        {
            for (int i = 0; i < _stat.values.Length; i++)
                _stat.values[i].value = _statPerStack.values[i].value * _stacks;
            owner.stat.AttachOrUpdateValues(_stat);
        }
    }

    // Stacks the physical damage the owner deals, up to _maxBaseDamage.
    public partial class Doomsday : Ability
    {
        [SerializeField] private float _damageConversionRatio;

        [SerializeField] private double _maxBaseDamage;

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<Doomsday>
        {
            private double _stackedDamage;

            public Instance(Character owner, Doomsday ability) : base(owner, ability) { }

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
                if (gaveDamage.attribute != Damage.Attribute.Physical) return;
                _stackedDamage = Math.Min(_stackedDamage + damageDealt, ability._maxBaseDamage);
            }
        }
    }

    // The champion's passive: its _gauge, and the cooldown of its rage buff (remainTime).
    public partial class FighterPassive
    {
        private Gauge _gauge;

        public float remainTime { get; set; }

        public bool buffAttached { get; set; }

        // The cooldown counts down to 0.
        public void UpdateTime(float deltaTime)
        {
            if (remainTime > 0f) remainTime = Math.Max(0f, remainTime - deltaTime);
        }
    }

    // Gives its weapon's owner the FighterPassive.
    public partial class FighterPassiveAttacher : MonoBehaviour
    {
    }

    public partial class LivingArmorPassive : Ability
    {
        private ValueGauge _gauge;

        private SkillInfo[] _enhancedSkills;

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        // The enhanced state ends and uses up the gauge's energy.
        public void Expire()
        {
            if (_gauge != null) _gauge.Set(0f);
        }

        public partial class Instance : AbilityInstance<LivingArmorPassive>
        {
            public Instance(Character owner, LivingArmorPassive ability) : base(owner, ability)
            {
            }
        }
    }

    public partial class LivingArmor2PassiveAttacher : AbilityAttacher
    {
        private ValueGauge _gauge;

        // A full gauge attaches the ability of _abilityComponent to the owner; anything less removes it.
        private void OnGaugeValueChanged(float oldValue, float newValue)
        {
            Character owner = GetComponentInParent<Character>();
            if (owner == null || owner.ability == null || _abilityComponent == null || _gauge == null) return;
            if (newValue >= _gauge.maxValue) owner.ability.Add(_abilityComponent.ability);
            else owner.ability.Remove(_abilityComponent.ability);
        }
    }
}
