// Stand-in for the game (not the real game), written from the plug-in's callers.
using System;
using Characters.Abilities;
using UnityEngine;

namespace Characters.WitchBonus
{
    // Brings the owner back to life once, with its health full.
    public partial class ReviveOnce : AbilityInstance
    {
        public ReviveOnce(Character owner, IAbility ability) : base(owner, ability) { }

        protected override void OnAttach()
        {
            owner.health.onDied += Revive;
        }

        protected override void OnDetach()
        {
            owner.health.onDied -= Revive;
        }

        public void Revive()
        {
            owner.health.onDied -= Revive;
            owner.health.Revive();
        }
    }
}
