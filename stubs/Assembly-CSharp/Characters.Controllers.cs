// Stand-in for the game (not the real game), written from the plug-in's callers.
using InControl;
using UnityEngine;

namespace Characters.Controllers
{
    public partial class PlayerInput : MonoBehaviour
    {
        public readonly PlayerAction attack = new PlayerAction("Attack");

        public Vector2 direction;
    }
}
