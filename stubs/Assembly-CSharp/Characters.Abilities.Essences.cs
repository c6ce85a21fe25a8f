// Stand-in for the game (not the real game), written from the plug-in's callers.
using System;
using UnityEngine;

namespace Characters.Abilities.Essences
{
    public partial class Dwarf : Ability
    {
        private int _attackCountToPromote = 300;

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<Dwarf>
        {
            public Instance(Character owner, Dwarf ability) : base(owner, ability) { }
        }
    }
}
