// Stand-in for the game (not the real game), written from the plug-in's callers.
using System;
using Characters.Gear.Weapons.Gauges;
using UnityEngine;

namespace Characters.Abilities.Weapons.KingArthur
{
    public partial class KingArthurPolymorphPassive : Ability
    {
        private ValueGauge _gauge;

        private float _manaCost;

        private KingArthurUnpolymorphPassive _unpolymorphPassive;

        private Instance _instance;

        public override IAbilityInstance CreateInstance(Character owner)
        {
            _instance = new Instance(owner, this);
            return _instance;
        }

        public partial class Instance : AbilityInstance<KingArthurPolymorphPassive>
        {
            private float _maintainTime;

            public Instance(Character owner, KingArthurPolymorphPassive ability) : base(owner, ability)
            {
            }

            public override void UpdateTime(float deltaTime)
            {
                base.UpdateTime(deltaTime);
                if (_maintainTime > 0f) _maintainTime = Mathf.Max(0f, _maintainTime - deltaTime);
            }
        }
    }

    [Serializable]
    public partial class KingArthurUnpolymorphPassive
    {
        private float _overrideTime;
    }

    public partial class KingArthurPolymorphPassiveComponent : AbilityComponent<KingArthurPolymorphPassive>
    {
    }
}
