// Stand-in for the game (not the real game), written from the plug-in's callers.
using UnityEngine;

namespace Characters.Operations.Movement
{
    // Moves its owner _distance the way it looks; the stand-in has no physics and places it there.
    public partial class Move : CharacterOperation
    {
        [SerializeField] private float _distance;

        public override void Run(Character owner)
        {
            if (owner == null) return;
            float direction = owner.lookingDirection == Character.LookingDirection.Left ? -1f : 1f;
            owner.transform.position += new Vector3(direction * _distance, 0f, 0f);
        }
    }
}
