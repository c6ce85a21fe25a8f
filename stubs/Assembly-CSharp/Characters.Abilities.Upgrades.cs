// Stand-in for the game (not the real game), written from the plug-in's callers.
using FX;
using UnityEngine;

namespace Characters.Abilities.Upgrades
{
    public partial class Glutton : Ability
    {
        [SerializeField] private float _shieldRatio;

        [SerializeField] private float _maxShieldAmount;

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<Glutton>
        {
            public Instance(Character owner, Glutton ability) : base(owner, ability)
            {
            }
        }
    }

    // A number of free dashes; past them a dash costs _loseHealthAmount health.
    public partial class MightGuy : Ability
    {
        [SerializeField] private int _freeDashCountDefault;

        [SerializeField] private int _freeDashCountInBossMap;

        [SerializeField] private int _loseHealthAmount;

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<MightGuy>
        {
            private int _remainFreeDash;

            private EffectPoolInstance _loopEffect;

            public Instance(Character owner, MightGuy ability) : base(owner, ability)
            {
            }

            public override int iconStacks => _remainFreeDash;

            protected override void OnAttach()
            {
                _remainFreeDash = ability._freeDashCountDefault;
            }

            protected override void OnDetach()
            {
                if (_loopEffect != null) _loopEffect.Stop();
            }
        }
    }
}
