// Stand-in for the game (not the real game), written from the plug-in's callers.
using System;
using Characters.Gear.Items;
using UnityEngine;

namespace Characters.Abilities.CharacterStat
{
    // Stat bonus per stack, a stack per kill, up to _maxStack.
    public partial class StatBonusByKill : Ability
    {
        private Stat.Values _statPerStack = new Stat.Values();

        private int _maxStack = 10;

        private bool _permanenet;

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<StatBonusByKill>
        {
            private readonly Stat.Values _stat;

            public Instance(Character owner, StatBonusByKill ability) : base(owner, ability)
            {
                _stat = ability._statPerStack.Clone();
            }

            public int stacks { get; set; }

            public override int iconStacks => stacks;

            public void AddStack()
            {
                if (stacks >= ability._maxStack) return;
                stacks++;
                UpdateStack();
            }

            private void UpdateStack()
            {
                for (int i = 0; i < _stat.values.Length; i++)
                    _stat.values[i].value = ability._statPerStack.values[i].value * stacks;
                owner.stat.AttachOrUpdateValues(_stat);
            }

            protected override void OnAttach()
            {
                owner.onKilled += OnKilled;
            }

            protected override void OnDetach()
            {
                owner.onKilled -= OnKilled;
                owner.stat.DetachValues(_stat);
            }

            private void OnKilled(ITarget target, ref Damage damage)
            {
                AddStack();
            }
        }
    }

    // Gives the owner its stat for its duration.
    public partial class StatBonus : Ability
    {
        [SerializeField] private Stat.Values _stat = new Stat.Values();

        public StatBonus(Stat.Values stat)
        {
            _stat = stat;
        }

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<StatBonus>
        {
            public Instance(Character owner, StatBonus ability) : base(owner, ability) { }

            public override bool iconFillInversed => ability.iconFillInversed;

            protected override void OnAttach()
            {
                owner.stat.AttachValues(ability._stat);
            }

            protected override void OnDetach()
            {
                owner.stat.DetachValues(ability._stat);
            }
        }
    }

    public partial class StackableStatBonus : Ability
    {
        [SerializeField] private int _maxStack;

        [SerializeField] private Stat.Values _statPerStack = new Stat.Values();

        public int maxStack => _maxStack;

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        // Each stack attaches _statPerStack once more; each refresh adds a stack up to _maxStack.
        public partial class Instance : AbilityInstance<StackableStatBonus>
        {
            private int _stacks;

            public Instance(Character owner, StackableStatBonus ability) : base(owner, ability)
            {
            }

            public override int iconStacks => _stacks;

            protected override void OnAttach()
            {
                _stacks = 1;
                owner.stat.AttachValues(ability._statPerStack);
            }

            public override void Refresh()
            {
                base.Refresh();
                if (_stacks >= ability._maxStack) return;
                _stacks++;
                owner.stat.AttachValues(ability._statPerStack);
            }

            protected override void OnDetach()
            {
                for (; _stacks > 0; _stacks--) owner.stat.DetachValues(ability._statPerStack);
            }
        }
    }

    public partial class StackableStatBonusComponent : AbilityComponent<StackableStatBonus>, IStackable
    {
        public float stack { get; set; }
    }

    public partial class StatPerLostHealth : Ability
    {
        // The bonus at 100% lost health; the attached bonus scales with the ratio of lost health.
        private Stat.Values _maxStat;

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<StatPerLostHealth>
        {
            private Stat.Values _stat;

            public Instance(Character owner, StatPerLostHealth ability) : base(owner, ability)
            {
            }

            protected override void OnAttach()
            {
                _stat = ability._maxStat.Clone();
                owner.stat.AttachValues(_stat);
                UpdateStat();
            }

            protected override void OnDetach()
            {
                owner.stat.DetachValues(_stat);
            }

            private void UpdateStat()
            {
                Health health = owner.health;
                double lost = health != null && health.maximumHealth > 0.0 ? 1.0 - health.currentHealth / health.maximumHealth : 0.0;
                Stat.Value[] max = ability._maxStat.values;
                for (int i = 0; i < max.Length; i++)
                    if (max[i] != null) _stat.values[i].value = max[i].value * lost;
                owner.stat.SetNeedUpdate();
            }
        }
    }
}
