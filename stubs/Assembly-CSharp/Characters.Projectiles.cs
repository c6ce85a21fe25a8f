// Stand-in for the game (not the real game), written from the plug-in's callers.
using UnityEngine;

namespace Characters.Projectiles
{
    public partial class Projectile : MonoBehaviour, IProjectile
    {
        [SerializeField] private bool _adaptiveForce;

        public Character owner { get; set; }
    }

    public partial interface IProjectile
    {
        Character owner { get; }
    }
}
