// Stand-in for the game (not the real game), written from the plug-in's callers.
using UnityEngine;

namespace Characters.Abilities.Triggers
{
    public partial class TriggerComponent : MonoBehaviour
    {
        [SerializeField] private Trigger _trigger;

        public Trigger trigger => _trigger;
    }

    // Fires onTriggered when its condition is met on the owner it is attached to.
    public partial class Trigger
    {
        [SerializeField] private float _cooldownTime;

        public event System.Action onTriggered;

        public virtual void Attach(Character owner)
        {
        }

        public virtual void Detach()
        {
        }

        protected void Fire()
        {
            onTriggered?.Invoke();
        }
    }

    // Fires when the owner kills with a damage whose key is _attackKey (any key when empty).
    public partial class OnKilled : Trigger
    {
        [SerializeField] private string _attackKey;

        private Character _owner;

        public override void Attach(Character owner)
        {
            _owner = owner;
            _owner.onKilled += HandleKilled;
        }

        public override void Detach()
        {
            if (_owner != null) _owner.onKilled -= HandleKilled;
            _owner = null;
        }

        private void HandleKilled(ITarget target, ref Damage damage)
        {
            if (string.IsNullOrEmpty(_attackKey) || damage.key == _attackKey) Fire();
        }
    }

    public partial class OnKilledComponent : TriggerComponent
    {
    }
}
