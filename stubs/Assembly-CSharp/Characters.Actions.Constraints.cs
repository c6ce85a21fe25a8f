// Stand-in for the game (not the real game), written from the plug-in's callers.
using System;
using Characters.Actions.Constraints;
using Characters.Cooldowns;
using Characters.Movements;
using UnityEngine;

namespace Characters.Actions.Constraints
{
    public abstract partial class Constraint : MonoBehaviour
    {
        protected Action _action;

        public virtual void Initilaize(Action action)
        {
            _action = action;
        }

        public abstract bool Pass();

        // Called when the action starts.
        public virtual void Consume()
        {
        }

        [Serializable]
        public partial class Subcomponents
        {
            private Constraint[] _components = new Constraint[0];

            public Constraint[] components => _components;
        }
    }

    // In the air the action can be used _maxTimes times; landing gives them back.
    public partial class LimitedTimesOnAirConstraint : Constraint
    {
        private int _maxTimes = 1;

        private int _remain;

        private Movement movement => _action != null && _action.owner != null ? _action.owner.movement : null;

        public override void Initilaize(Action action)
        {
            base.Initilaize(action);
            _remain = _maxTimes;
            if (movement != null) movement.onGrounded += () => _remain = _maxTimes;
        }

        public override bool Pass()
        {
            return movement == null || movement.isGrounded || _remain > 0;
        }

        public override void Consume()
        {
            if (movement != null && !movement.isGrounded) _remain--;
        }
    }

    // Passes when an enemy within _range of the owner has the status _kind.
    public partial class EnemyStatusWithinRangeConstraint : Constraint
    {
        private CharacterStatus.Kind _kind;

        private float _range;

        public override bool Pass()
        {
            Character owner = _action != null ? _action.owner : null;
            if (owner == null) return false;
            foreach (Character c in FindObjectsOfType<Character>())
            {
                if (c == owner || c.type == Character.Type.Player || c.status == null) continue;
                if (c.status.IsApplying(_kind) && Vector3.Distance(owner.transform.position, c.transform.position) <= _range) return true;
            }
            return false;
        }
    }

    public partial class AirAndGroundConstraint : Constraint
    {
        public override bool Pass() => true;
    }
}
