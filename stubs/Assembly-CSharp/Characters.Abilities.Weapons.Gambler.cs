// Stand-in for the game (not the real game), written from the plug-in's callers.
using System;
using Characters.Abilities;
using Characters.Gear.Weapons.Gauges;
using UnityEngine;

namespace Characters.Abilities.Weapons.Gambler
{
    // The gambler's chips live in _stackGauge; the instance keeps _stat on the owner and updates it when the chips change.
    public partial class GamblerPassive : Ability
    {
        private ValueGauge _stackGauge;

        // The bonus of one chip; _stat is it times the chips held.
        [SerializeField] private Stat.Values _statPerStack = new Stat.Values();

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<GamblerPassive>
        {
            private float _remainHoldTime;

            private float _remainReduceInterval;

            private readonly Stat.Values _stat;

            public Instance(Character owner, GamblerPassive ability) : base(owner, ability)
            {
                _stat = ability._statPerStack.Clone();
            }

            protected override void OnAttach()
            {
                if (ability._stackGauge != null) ability._stackGauge.onChanged += HandleOnChanged;
                owner.stat.AttachValues(_stat);
                UpdateStat();
            }

            private void HandleOnChanged(float oldValue, float newValue)
            {
                UpdateStat();
            }

            public override void UpdateTime(float deltaTime)
            {
                base.UpdateTime(deltaTime);
            }

            protected override void OnDetach()
            {
                if (ability._stackGauge != null) ability._stackGauge.onChanged -= HandleOnChanged;
                owner.stat.DetachValues(_stat);
            }

            private void UpdateStat()
            {
                float chips = ability._stackGauge != null ? ability._stackGauge.currentValue : 0f;
                for (int i = 0; i < _stat.values.Length; i++)
                    _stat.values[i].value = ability._statPerStack.values[i].value * chips;
                owner.stat.SetNeedUpdate();
            }
        }
    }
}
