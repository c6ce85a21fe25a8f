// Stand-in for the game (not the real game), written from the plug-in's callers.
using System;
using Characters.Abilities;
using Characters.Marks;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Characters.Operations
{
    public abstract partial class CharacterOperation : MonoBehaviour
    {
        public abstract void Run(Character owner);

        public virtual void Initialize()
        {
        }

        // A list of operations kept under one object.
        [Serializable]
        public partial class Subcomponents
        {
            [SerializeField] private CharacterOperation[] _components = new CharacterOperation[0];

            public CharacterOperation[] components => _components;
        }
    }

    // An operation on a target, run by the one who owns it.
    public abstract partial class TargetedCharacterOperation : CharacterOperation
    {
        protected Transform _fireTransform;

        public abstract void Run(Character owner, Character target);

        public override void Initialize()
        {
            if (_fireTransform == null) _fireTransform = transform;
        }
    }

    // Gives the target a status with a chance out of 100.
    public partial class ApplyStatus : TargetedCharacterOperation
    {
        [SerializeField] private CharacterStatus.ApplyInfo _status;

        [SerializeField] private int _chance = 100;

        // Rolls _chance (in percent) and applies _status to the target.
        public override void Run(Character owner, Character target)
        {
            if (target == null || target.status == null) return;
            if (UnityEngine.Random.Range(0, 100) >= _chance) return;
            target.status.Apply(owner, _status);
        }

        public override void Run(Character target)
        {
            if (target == null || target.status == null || _status == null) return;
            if (Random.Range(0, 100) >= _chance) return;
            target.status.Apply(null, _status);
        }
    }

    // An operation run on a target after a delay.
    public partial class TargetedOperationInfo : MonoBehaviour
    {
        private float _timeToTrigger;

        private TargetedCharacterOperation _operation;

        public TargetedCharacterOperation operation => _operation;

        public partial class Subcomponents
        {
            private TargetedOperationInfo[] _components = new TargetedOperationInfo[0];

            public TargetedOperationInfo[] components => _components;

            public void Run(Character owner, Character target)
            {
                for (int i = 0; i < _components.Length; i++)
                {
                    if (_components[i] != null && _components[i]._operation != null)
                        _components[i]._operation.Run(owner, target);
                }
            }
        }
    }

    // Gives the target the ability of its component.
    public partial class AttachAbility : TargetedCharacterOperation
    {
        [SerializeField] private AbilityComponent _abilityComponent;

        public override void Run(Character owner)
        {
            Run(owner, owner);
        }

        public override void Run(Character owner, Character target)
        {
            if (target == null || target.ability == null || _abilityComponent == null || _abilityComponent.ability == null) return;
            target.ability.Add(_abilityComponent.ability);
        }
    }

    // How a hit counts: its attack type, motion type and damage multiplier.
    [Serializable]
    public partial class HitInfo
    {
        [SerializeField] private Damage.AttackType _type;

        [SerializeField] private Damage.MotionType _motionType;

        [SerializeField] private float _damageMultiplier = 1f;

        [SerializeField] private Damage.Attribute _attribute;

        [SerializeField] private string _key;

        public Damage.AttackType attackType => _type;

        public Damage.MotionType motionType => _motionType;

        public float damageMultiplier
        {
            get { return _damageMultiplier; }
            set { _damageMultiplier = value; }
        }

        public Damage.Attribute attribute => _attribute;
    }

    // One operation of a list.
    public partial class OperationInfo : MonoBehaviour
    {
        [SerializeField] private CharacterOperation _operation;

        public CharacterOperation operation => _operation;

        [Serializable]
        public partial class Subcomponents
        {
            [SerializeField] private OperationInfo[] _components = new OperationInfo[0];

            public OperationInfo[] components => _components;
        }
    }

    public partial class OperationInfos : MonoBehaviour
    {
        // Runs every operation below this object on the owner.
        public void Run(Character owner)
        {
            foreach (CharacterOperation operation in GetComponentsInChildren<CharacterOperation>())
                operation.Run(owner);
        }
    }

    // Puts _count stacks of _mark on the target.
    public partial class AddMarkStack : TargetedCharacterOperation
    {
        [SerializeField] private MarkInfo _mark;

        [SerializeField] private float _count = 1f;

        public override void Run(Character target)
        {
            if (target == null || target.mark == null) return;
            target.mark.AddStack(_mark, _count);
        }

        public override void Run(Character owner, Character target)
        {
            Run(target);
        }
    }

    // Cuts the cooldown of the action it belongs to by _amount (0.3 = 30%).
    public partial class ReduceCooldownTime : CharacterOperation
    {
        [SerializeField] private float _amount;

        public override void Run(Character owner)
        {
            Characters.Actions.Action action = GetComponentInParent<Characters.Actions.Action>();
            if (action == null || action.cooldown == null) return;
            action.cooldown.time.ReduceCooldownPercent(_amount);
        }
    }
}
