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

        private GameObject _effect;

        public override void Run(Character owner)
        {
            if (_effect != null) Object.Instantiate(_effect, owner.transform.position, Quaternion.identity);
        }
    }
}
