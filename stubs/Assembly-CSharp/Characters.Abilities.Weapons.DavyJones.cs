// Stand-in for the game (not the real game), written from the plug-in's callers.
using System.Collections.Generic;
using UnityEngine;

namespace Characters.Abilities.Weapons.DavyJones
{
    // No member is named by the plug-in; it treats values of 2 and up as special balls.
    public enum CannonBallType {  }

    // The loaded cannon balls, in loading order.
    public partial class DavyJonesPassive
    {
        private readonly List<CannonBallType> _cannonBalls = new List<CannonBallType>();

        public void Push(CannonBallType cannon, int count)
        {
            for (int i = 0; i < count; i++) _cannonBalls.Add(cannon);
        }
    }

    public partial class DavyJonesPassiveComponent : MonoBehaviour
    {
        private DavyJonesPassive _passive = new DavyJonesPassive();

        public void Push(CannonBallType cannon, int count)
        {
            _passive.Push(cannon, count);
        }
    }
}
