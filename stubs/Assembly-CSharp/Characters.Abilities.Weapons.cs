// Stand-in for the game (not the real game), written from the plug-in's callers.
using System;
using Characters.Gear.Weapons;
using UnityEngine;

namespace Characters.Abilities.Weapons
{
    // A weapon's transformation: while attached, the owner holds the polymorph weapon.
    public partial class PolymorphPassive : Ability
    {
        private Weapon _polymorphWeapon;

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<PolymorphPassive>
        {
            public Instance(Character owner, PolymorphPassive ability) : base(owner, ability) { }

            protected override void OnAttach()
            {
                var weapons = owner.playerComponents?.inventory?.weapon;
                if (weapons != null) weapons.polymorphWeapon = ability._polymorphWeapon;
            }

            protected override void OnDetach()
            {
                var weapons = owner.playerComponents?.inventory?.weapon;
                if (weapons != null) weapons.polymorphWeapon = null;
            }
        }
    }

    // The prisoner's chest passive: the skill series its chests can give.
    public partial class PrisonerChestPassive : Ability
    {
        [SerializeField] private PrisonerSkillInfosByGrade[] _skills = new PrisonerSkillInfosByGrade[0];

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<PrisonerChestPassive>
        {
            public Instance(Character owner, PrisonerChestPassive ability) : base(owner, ability)
            {
            }
        }
    }

    public partial class PrisonerChestPassiveComponent : AbilityComponent<PrisonerChestPassive>
    {
    }

    // The Skeleton Sword's tetanus on an enemy: every _interval seconds its owner takes _damage.
    public partial class Tetanus : Ability
    {
        [SerializeField] private float _interval = 1f;

        [SerializeField] private int _damage;

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<Tetanus>
        {
            private float _remainInterval;

            public Instance(Character owner, Tetanus ability) : base(owner, ability) { }

            protected override void OnAttach()
            {
                _remainInterval = ability._interval;
            }

            public override void UpdateTime(float deltaTime)
            {
                base.UpdateTime(deltaTime);
                _remainInterval -= deltaTime;
                if (_remainInterval > 0f) return;
                _remainInterval += ability._interval;
                Damage tick = new Damage(null, ability._damage, Damage.Attribute.Fixed, Damage.AttackType.Additional, Damage.MotionType.Status, "Tetanus");
                owner.health.TakeDamage(ref tick);
            }
        }
    }
}
