// Stand-in for the game (not the real game), written from the plug-in's callers.
using System;
using FX;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Characters.Operations.Fx
{
    // Shows an effect at the owner.
    public partial class SpawnEffect : CharacterOperation
    {
        private FX.EffectInfo _info = new FX.EffectInfo();

        public override void Run(Character owner)
        {
            _info.Spawn(owner.transform.position, owner, 0f, 1f);
        }
    }
}
