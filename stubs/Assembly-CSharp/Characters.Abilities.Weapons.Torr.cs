// Stand-in for the game (not the real game), written from the plug-in's callers.
using Characters.Gear.Weapons.Gauges;
using UnityEngine;

namespace Characters.Abilities.Weapons.Torr
{
    // Torr's passive: its gauge of thunder power and how much a skill gives (_income).
    public partial class TorrPassive : Ability
    {
        [SerializeField] private ValueGauge _gauge;

        [SerializeField] private int _income;

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<TorrPassive>
        {
            public Instance(Character owner, TorrPassive ability) : base(owner, ability)
            {
            }
        }
    }
}
