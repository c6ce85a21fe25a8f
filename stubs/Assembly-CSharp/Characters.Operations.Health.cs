// Stand-in for the game (not the real game), written from the plug-in's callers.
using System;
using UnityEngine;

namespace Characters.Operations.Health
{
    public partial class LoseHealth : CharacterOperation
    {
        [SerializeField] private CustomFloat _amount = new CustomFloat();

        public override void Run(Character owner)
        {
            owner.health.TakeHealth(_amount.value);
        }
    }

    // Kills the target: a fixed damage of all its health.
    public partial class TryKill : TargetedCharacterOperation
    {
        // Needs a target.
        public override void Run(Character owner)
        {
        }

        public override void Run(Character owner, Character target)
        {
            if (target == null || target.health == null || target.health.dead) return;
            Damage damage = new Damage(owner, target.health.currentHealth, Damage.Attribute.Fixed, Damage.AttackType.Additional, Damage.MotionType.Skill, "TryKill");
            target.health.TakeDamage(ref damage);
        }
    }

    // Heals the owner by _amount: a percent of its maximum health or a constant.
    public partial class Heal : CharacterOperation
    {
        public enum Type { Percent, Constant }

        [SerializeField] private Type _type;

        [SerializeField] private Amount _amount;

        public override void Run(Character owner)
        {
            if (owner == null || owner.health == null) return;
            double amount = _type == Type.Percent ? owner.health.maximumHealth * _amount.value / 100 : _amount.value;
            owner.health.Heal(amount);
        }

        [Serializable]
        public partial struct Amount
        {
            [SerializeField] private float _value;

            public float value => _value;
        }
    }
}
