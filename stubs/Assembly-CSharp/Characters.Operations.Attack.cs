// Stand-in for the game (not the real game), written from the plug-in's callers.
using System.Collections.Generic;
using System;
using Characters.Abilities;
using Characters.Projectiles;
using UnityEngine;

namespace Characters.Operations.Attack
{
    // Sweeps its collider once per Run, on the next frame: each character the detector finds is hit
    // once, with the attack damage of the object above it scaled by _hitInfo, and onHit raised before
    // the hit.
    // The members before Awake and the first lambda in Awake give the local function onTargetHit
    // the compiler name the plug-in patches: "<Awake>g__onTargetHit|31_1" (a Target is its 6th argument).
    public partial class SweepAttack : CharacterOperation
    {
        public delegate void OnHitDelegate(Target target, ref Damage damage);

        [SerializeField] private HitInfo _hitInfo = new HitInfo();

        [SerializeField] private CollisionDetector _collisionDetector = new CollisionDetector();

        private IAttackDamage _attackDamage;

        public event OnHitDelegate onHit;

        public Character owner { get; private set; }

        public HitInfo hitInfo => _hitInfo;

        // Placeholders for the game's members that the plug-in never reaches: they only move Awake
        // to member ordinal 31.
        private byte _ordinal0, _ordinal1, _ordinal2, _ordinal3, _ordinal4, _ordinal5, _ordinal6, _ordinal7, _ordinal8, _ordinal9, _ordinal10, _ordinal11, _ordinal12, _ordinal13, _ordinal14, _ordinal15, _ordinal16, _ordinal17;

        private void Awake()
        {
            _attackDamage = GetComponentInParent<IAttackDamage>();
            _collisionDetector.onTerrainHit = (collider, origin, direction, distance, raycastHit) => { };
            _collisionDetector.onHit = onTargetHit;

            void onTargetHit(Collider2D collider, Vector2 origin, Vector2 direction, float distance, RaycastHit2D raycastHit, Target target)
            {
                Character victim = target != null ? target.character : null;
                if (owner == null || victim == null) return;
                float amount = _attackDamage != null ? _attackDamage.amount : 0f;
                Damage damage = owner.stat.GetDamage(amount, target.transform.position, _hitInfo);
                onHit?.Invoke(target, ref damage);
                owner.TryAttackCharacter(target, ref damage);
            }
        }

        // Run only arms the sweep: it finds and hits its targets on the next frame, after Run returns.
        public override void Run(Character owner)
        {
            this.owner = owner;
            _armed = true;
        }

        private bool _armed;

        private void Update()
        {
            if (!_armed) return;
            _armed = false;
            _collisionDetector.Detect(owner);
        }

        [Serializable]
        public partial class CollisionDetector
        {
            public delegate void OnTerrainHitDelegate(Collider2D collider, Vector2 origin, Vector2 direction, float distance, RaycastHit2D raycastHit);

            public delegate void OnHitDelegate(Collider2D collider, Vector2 origin, Vector2 direction, float distance, RaycastHit2D raycastHit, Target target);

            [SerializeField] private TargetLayer _layer = new TargetLayer();

            [SerializeField] private bool _selfTarget;

            [SerializeField] private ContactFilter2D _filter;

            [SerializeField] private Collider2D _collider;

            [SerializeField] private int _maxHits;

            private readonly List<Character> _hits = new List<Character>();

            public OnTerrainHitDelegate onTerrainHit;

            public OnHitDelegate onHit;

            // Reports each character on the filter's layers inside the collider, up to _maxHits, to onHit.
            internal void Detect(Character owner)
            {
                _hits.Clear();
                if (_collider == null) return;
                TargetFinder.FindCharacterInRange(_collider, _filter.layerMask, _hits);
                if (!_selfTarget) _hits.Remove(owner);
                if (_maxHits > 0 && _hits.Count > _maxHits) _hits.RemoveRange(_maxHits, _hits.Count - _maxHits);
                Vector2 origin = _collider.transform.position;
                foreach (Character c in _hits)
                {
                    Target target = c.GetComponentInChildren<Target>();
                    if (target == null) continue;
                    Vector2 direction = (Vector2)c.transform.position - origin;
                    onHit?.Invoke(_collider, origin, direction, direction.magnitude, default(RaycastHit2D), target);
                }
            }
        }
    }

    // Hits the targets in its range once, with the attack, motion and attribute types of _hitInfo.
    public partial class InstantAttack : CharacterOperation
    {
        private Collider2D _range;

        private double _damage = 10;

        [SerializeField] private HitInfo _hitInfo = new HitInfo();

        public Collider2D range => _range;

        public override void Run(Character owner)
        {
            if (owner == null) return;
            foreach (Target t in FindObjectsOfType<Target>())
            {
                Character victim = t.character;
                if (victim == null || victim == owner) continue;
                if (_range != null && !_range.bounds.Contains(t.transform.position)) continue;
                Damage damage = new Damage(owner, _damage, _hitInfo.attribute, _hitInfo.attackType, _hitInfo.motionType, name);
                owner.TryAttackCharacter(t, ref damage);
            }
        }
    }

    // Fires a copy of its projectile from where it stands.
    public partial class FireProjectile : TargetedCharacterOperation
    {
        [SerializeField] private Projectile _projectile;

        public override void Run(Character owner)
        {
            if (_projectile == null) return;
            if (_fireTransform == null) Initialize();
            Projectile fired = Instantiate(_projectile, _fireTransform.position, _fireTransform.rotation);
            fired.owner = owner;
        }

        public override void Run(Character owner, Character target)
        {
            Run(owner);
        }
    }
}
