// Stand-in for the game (not the real game), written from the plug-in's callers.
using System;
using Characters.Abilities;
using Characters.Operations;
using UnityEngine;

namespace Characters.Projectiles.Operations
{
    // Hits at once every character in _range (all when it has no range), with the motion and
    // attribute types of _hitInfo, and runs _operationInfo on each.
    public partial class InstantAttack : MonoBehaviour
    {
        private Collider2D _range;

        private double _damage = 10;

        [SerializeField] private HitInfo _hitInfo = new HitInfo();

        private TargetedOperationInfo.Subcomponents _operationInfo = new TargetedOperationInfo.Subcomponents();

        public void Run(IProjectile projectile)
        {
            Character owner = projectile != null ? projectile.owner : null;
            if (owner == null) return;
            foreach (Target t in FindObjectsOfType<Target>())
            {
                Character victim = t.character;
                if (victim == null || victim == owner || !InRange(t.transform.position)) continue;
                Damage damage = new Damage(owner, _damage, _hitInfo.attribute, Damage.AttackType.Projectile, _hitInfo.motionType, name);
                owner.TryAttackCharacter(t, ref damage);
                _operationInfo.Run(owner, victim);
            }
        }

        private bool InRange(Vector3 p)
        {
            if (_range == null) return true;
            Bounds b = _range.bounds;
            return p.x >= b.min.x && p.x <= b.max.x && p.y >= b.min.y && p.y <= b.max.y;
        }
    }
}
