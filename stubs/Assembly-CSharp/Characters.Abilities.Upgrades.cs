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

    // A number of free dashes (the icon stacks); past them a dash costs _loseHealthAmount health
    // (dashing is not simulated).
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

    // Grows a thorn bush at the owner's feet every _interval seconds while attached.
    public partial class Paranoia : Ability
    {
        [SerializeField] private float _interval = 5f;

        [SerializeField] private float _damage;

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<Paranoia>
        {
            private float _remain;

            public Instance(Character owner, Paranoia ability) : base(owner, ability)
            {
            }

            protected override void OnAttach()
            {
                _remain = ability._interval;
            }

            public override void UpdateTime(float deltaTime)
            {
                base.UpdateTime(deltaTime);
                _remain -= deltaTime;
                if (_remain > 0f) return;
                _remain += ability._interval;
                ThornBush bush = new GameObject("ThornBush").AddComponent<ThornBush>();
                bush.transform.position = owner.transform.position;
                bush.owner = owner;
                bush.damage = ability._damage;
            }
        }
    }

    // A thorn bush: a character touching it takes its damage.
    public partial class ThornBush : MonoBehaviour
    {
        public Character owner;

        public float damage;

        public void Attack(Character target)
        {
            if (target == null || target.health == null) return;
            var hit = new Damage(owner, damage, Damage.Attribute.Fixed, Damage.AttackType.Additional, Damage.MotionType.Item);
            target.health.TakeDamage(ref hit);
        }
    }
}
