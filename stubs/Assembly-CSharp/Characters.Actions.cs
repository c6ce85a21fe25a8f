// Stand-in for the game (not the real game), written from the plug-in's callers.
using System.Collections.Generic;
using System;
using Characters.Actions.Constraints;
using Characters.Cooldowns;
using Characters.Operations;
using UnityEngine;

namespace Characters.Actions
{
    public partial class Action : MonoBehaviour
    {
        public enum Type
        {
            Attack,
            BasicAttack,
            JumpAttack,
            Skill,
            Swap,
            Dash,
            Jump,
            Guard,
            Secondary,
            Normal,
            AttackSkill,
            Stomp,
            NormalAttack,
        }

        private Type _type;

        private CooldownSerializer _cooldown;

        protected Motion[] _motions = new Motion[0];

        private Constraint.Subcomponents _constraints = new Constraint.Subcomponents();

        public Character owner { get; set; }

        public Type type
        {
            get { return _type; }
            set { _type = value; }
        }

        public CooldownSerializer cooldown
        {
            get { return _cooldown; }
            set { _cooldown = value; }
        }

        public Motion[] motions
        {
            get { return _motions; }
            set { _motions = value; }
        }

        public float extraSpeedMultiplier { get; set; } = 1f;

        public bool canUse
        {
            get
            {
                if (_cooldown != null && !_cooldown.canUse) return false;
                foreach (Constraint c in _constraints.components)
                    if (c != null && !c.Pass()) return false;
                return true;
            }
        }

        public bool running => owner != null && owner.motion != null && owner.motion.action == this && owner.motion.running;

        protected virtual void Awake()
        {
            if (owner == null) owner = GetComponentInParent<Character>();
            foreach (Motion m in _motions)
                if (m != null) m.action = this;
            foreach (Constraint c in _constraints.components)
                if (c != null) c.Initilaize(this);
        }

        // Starts the action when its cooldown and constraints allow, and uses them up.
        public virtual bool TryStart()
        {
            if (!canUse || _motions.Length == 0) return false;
            ConsumeCooldownIfNeeded();
            foreach (Constraint c in _constraints.components)
                if (c != null) c.Consume();
            DoAction(_motions[0]);
            return true;
        }

        // Called while the action's button is pressed.
        public void Process()
        {
            TryStart();
        }

        // Starts the first motion, skipping the cooldown and the constraints.
        public void ForceStart()
        {
            if (_motions.Length > 0) DoAction(_motions[0]);
        }

        // Plays one of the action's motions on the owner; the first one raises onStartAction.
        public void DoAction(Motion motion)
        {
            if (motion == null || owner == null) return;
            bool starting = !running;
            motion.action = this;
            owner.DoAction(motion, extraSpeedMultiplier, false);
            if (starting) TriggerStartManually();
        }

        public void ConsumeCooldownIfNeeded()
        {
            if (_cooldown != null) _cooldown.Consume();
        }

        public void TriggerStartManually()
        {
            if (owner != null) owner.RaiseStartAction(this);
        }
    }

    public partial class Motion : MonoBehaviour
    {
        [SerializeField] private bool _blockMovement;

        [SerializeField] private float _runSpeed = 1f;

        private float _time;

        private float _speed = 1f;

        private OperationInfo[] _operationInfos;

        private OperationInfo.Subcomponents _operations;

        public System.Action onStart;

        public System.Action onEnd;

        public System.Action onCancel;

        public Action action { get; set; }

        public Character owner { get; set; }

        public bool running { get; internal set; }

        public float length { get; set; }

        public bool blockMovement
        {
            get { return _blockMovement; }
            set { _blockMovement = value; }
        }

        public string key { get; set; }

        public bool stay { get; set; }

        public CharacterAnimationController.AnimationInfo animationInfo { get; set; }

        // How far the motion has played, 0 at its start and 1 at its length.
        public float normalizedTime => length > 0f ? _time / length : 0f;

        // A motion that blocks movement holds its owner's movement.blocked (keyed by the owner) while it runs.
        public void StartBehaviour(float speedMultiplier = 1f)
        {
            running = true;
            _time = 0f;
            _speed = speedMultiplier;
            if (_blockMovement && owner != null && owner.movement != null) owner.movement.blocked.Attach(owner);
            onStart?.Invoke();
        }

        public void EndBehaviour()
        {
            if (!running) return;
            running = false;
            Unblock();
            onEnd?.Invoke();
            if (owner != null) owner.EndMotion(this);
        }

        public void CancelBehaviour()
        {
            if (!running) return;
            running = false;
            Unblock();
            onCancel?.Invoke();
        }

        private void Unblock()
        {
            if (_blockMovement && owner != null && owner.movement != null) owner.movement.blocked.Detach(owner);
        }

        // A running motion with a length plays at _runSpeed times its speed and ends at its length.
        private void Update()
        {
            if (!running || length <= 0f) return;
            _time += UnityEngine.Time.deltaTime * _speed * _runSpeed;
            if (_time >= length) EndBehaviour();
        }
    }

    // A guard: while it is up, a hit on the owner is blocked.
    public partial class GuardChainAction : Action
    {
        [SerializeField] private float _justGuardProportion;

        [SerializeField] private Vector2 _justGuardRange;

        protected override void Awake()
        {
            base.Awake();
        }

        // Handed the hit while the guard is up; true means the hit is blocked.
        public bool OnTakeDamage(ref Damage damage)
        {
            return !damage.@null;
        }
    }

    public partial class SimpleAction : Action
    {
        [SerializeField] private Motion _motion;

        public Motion motion => _motion;

        protected override void Awake()
        {
            if (_motion != null) _motions = new[] { _motion };
            base.Awake();
        }

        public override bool TryStart()
        {
            return base.TryStart();
        }
    }

    // A chain of motions; TryStart starts the first.
    public partial class ChainAction : Action
    {
        public override bool TryStart()
        {
            return base.TryStart();
        }
    }

    // Held to charge; its motions are _charged, _earlyFinish (released early) and _finish (fully
    // charged). Charging itself is not simulated.
    public partial class ChargeAction : Action
    {
        private Motion _earlyFinish;

        private Motion _finish;

        private Motion _charged;

        protected override void Awake()
        {
            var list = new List<Motion>();
            if (_charged != null) list.Add(_charged);
            if (_earlyFinish != null) list.Add(_earlyFinish);
            if (_finish != null) list.Add(_finish);
            if (list.Count > 0) motions = list.ToArray();
            base.Awake();
        }
    }

    public partial class StreakAction : Action
    {
        private Motion _fullStreakEndMotion;
    }

    // Plays its motions one after another: _current is the index of the motion last started.
    public partial class ComboAction : Action
    {
        private int _current;

        public override bool TryStart()
        {
            if (_motions.Length == 0) return false;
            _current = running ? (_current + 1) % _motions.Length : 0;
            DoAction(_motions[_current]);
            return true;
        }
    }
}
