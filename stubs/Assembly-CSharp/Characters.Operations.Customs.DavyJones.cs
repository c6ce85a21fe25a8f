// Stand-in for the game (not the real game), written from the plug-in's callers.
using Characters.Abilities.Weapons.DavyJones;

namespace Characters.Operations.Customs.DavyJones
{
    // Loads _count cannon balls of _type into the passive.
    public partial class PushCannonBall : CharacterOperation
    {
        private CannonBallType _type;

        private int _count = 1;

        private DavyJonesPassiveComponent _passive;

        public override void Run(Character owner)
        {
            if (_passive != null) _passive.Push(_type, _count);
        }
    }
}
