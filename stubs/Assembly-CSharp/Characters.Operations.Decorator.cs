// Stand-in for the game (not the real game), written from the plug-in's callers.
using Characters.Abilities;
using Characters.Gear.Weapons.Gauges;
using UnityEngine;

namespace Characters.Operations.Decorator
{
    // An operation with a weight, for a weighted draw among its siblings.
    public partial class OperationWithWeight : MonoBehaviour
    {
        private float _weight = 1f;

        private CharacterOperation _operation;

        public partial class Subcomponents
        {
            private OperationWithWeight[] _components = new OperationWithWeight[0];

            public OperationWithWeight[] components => _components;

            // Runs one operation, drawn with chances in proportion to the weights.
            public void RunWeightedRandom(Character owner)
            {
                float total = 0f;
                foreach (OperationWithWeight c in _components)
                    if (c != null && c._weight > 0f) total += c._weight;
                if (total <= 0f) return;
                float roll = Random.Range(0f, total);
                foreach (OperationWithWeight c in _components)
                {
                    if (c == null || c._weight <= 0f) continue;
                    if (roll <= c._weight)
                    {
                        if (c._operation != null) c._operation.Run(owner);
                        return;
                    }
                    roll -= c._weight;
                }
            }
        }
    }

    public partial class Repeater : CharacterOperation
    {
        private int _times;

        private CharacterOperation _toRepeat;

        public override void Run(Character owner)
        {
            if (_toRepeat == null) return;
            for (int i = 0; i < _times; i++) _toRepeat.Run(owner);
        }
    }

    // Runs its operations on the target when the target's health compares to _value: as a
    // percent (0-100) of its maximum or as a constant.
    public partial class HealthFilter : TargetedCharacterOperation
    {
        public enum ValueType { Percent, Constant }

        public enum Compare { GreaterThanOrEqual, LessThanOrEqual }

        [SerializeField] private float _value;

        [SerializeField] private ValueType _valueType;

        [SerializeField] private Compare _compare;

        [SerializeField] private TargetedCharacterOperation[] _operations = new TargetedCharacterOperation[0];

        // Needs a target.
        public override void Run(Character owner)
        {
        }

        public override void Run(Character owner, Character target)
        {
            if (target == null || target.health == null) return;
            double health = _valueType == ValueType.Percent ? target.health.percent * 100 : target.health.currentHealth;
            bool pass = _compare == Compare.LessThanOrEqual ? health <= _value : health >= _value;
            if (!pass) return;
            foreach (TargetedCharacterOperation operation in _operations)
                if (operation != null) operation.Run(owner, target);
        }
    }

    // Runs _onAttached when the owner has the ability of _ability, _onDetached otherwise.
    public partial class ByAbility : CharacterOperation
    {
        [SerializeField] private AbilityComponent _ability;

        [SerializeField] private OperationInfos _onAttached;

        [SerializeField] private OperationInfos _onDetached;

        public override void Run(Character owner)
        {
            if (owner == null || owner.ability == null || _ability == null) return;
            OperationInfos branch = owner.ability.Contains(_ability.ability) ? _onAttached : _onDetached;
            if (branch != null) branch.Run(owner);
        }
    }

    // A gate: runs its operations only while _gauge holds at least _amount.
    public partial class HasGauge : CharacterOperation
    {
        [SerializeField] private ValueGauge _gauge;

        [SerializeField] private float _amount = 1f;

        [SerializeField] private OperationInfos _operations;

        public override void Run(Character owner)
        {
            if (_gauge == null || _gauge.currentValue < _amount || _operations == null) return;
            _operations.Run(owner);
        }
    }
}
