// Stand-in for the game (not the real game), written from the plug-in's callers.
using System.Collections.Generic;
using System;
using Characters.Abilities;
using Characters.Projectiles;
using UnityEngine;

namespace Characters.Operations.Attack
{
    // Sweeps its range once and hits each target in it.
    public partial class SweepAttack : CharacterOperation
    {
        public delegate void OnHitDelegate(Target target, ref Damage damage);

        private double _damage = 10;

        private Character _owner;

        [SerializeField] private HitInfo _hitInfo = new HitInfo();

        [SerializeField] private CollisionDetector _collisionDetector = new CollisionDetector();

        private IAttackDamage _attackDamage;

        private readonly List<Character> _hits = new List<Character>();

        public event OnHitDelegate onHit;

        public Character owner { get; private set; }

        public HitInfo hitInfo => _hitInfo;

        private void Awake()
        {
            Action<Target> hit = t => { };
            void onTargetHit(Collider2D collider, Vector2 origin, Vector2 direction, float distance, RaycastHit2D raycastHit, Target target)
            {
                if (_owner == null || target == null || target.character == null || target.character == _owner) return;
                Damage damage = new Damage(_owner, _damage, Damage.Attribute.Physical, Damage.AttackType.Melee, Damage.MotionType.Basic, name);
                _owner.TryAttackCharacter(target, ref damage);
            }
        }

        // Hits every character the detector finds once, with the owner's damage.
        public override void Run(Character owner)
        {
            this.owner = owner;
            _collisionDetector.Detect(owner, _hits);
            float amount = _attackDamage != null ? _attackDamage.amount : 0f;
            foreach (Character target in _hits)
            {
                Damage damage = owner.stat.GetDamage(amount, target.transform.position, _hitInfo);
                owner.Attack(target, ref damage);
            }
        }

        [Serializable]
        public partial class CollisionDetector
        {
            [SerializeField] private TargetLayer _layer = new TargetLayer();

            [SerializeField] private bool _selfTarget;

            [SerializeField] private ContactFilter2D _filter;

            [SerializeField] private Collider2D _collider;

            [SerializeField] private int _maxHits;

            // Fills results with the characters on the filter's layers inside the collider, up to _maxHits.
            internal void Detect(Character owner, List<Character> results)
            {
                results.Clear();
                if (_collider == null) return;
                TargetFinder.FindCharacterInRange(_collider, _filter.layerMask, results);
                if (!_selfTarget) results.Remove(owner);
                if (_maxHits > 0 && results.Count > _maxHits) results.RemoveRange(_maxHits, results.Count - _maxHits);
            }
        }
    }

    // Hits the targets in its range once.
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
                Damage damage = new Damage(owner, _damage, Damage.Attribute.Physical, Damage.AttackType.Melee, Damage.MotionType.Basic, name);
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
