// Stand-in for the game (not the real game), written from the plug-in's callers.

namespace Characters.Operations.Movement
{
    // Moves its owner; moving needs the physics, which the stand-in has not.
    public partial class Move : CharacterOperation
    {
        public override void Run(Character owner)
        {
        }
    }
}
