// Stand-in for the game (not the real game), written from the plug-in's callers.
using UnityEngine;

namespace Characters.Abilities.Weapons.Minotaurus
{
    // A passive that is its own instance: it keeps the stacks and counts them down itself.
    public partial class MinotaurusPassive : Ability, IAbilityInstance
    {
        private float _stackTimeout = 5f;

        private bool _attacked;

        private int _stacks;

        private float _stackTime;

        public Character owner { get; private set; }

        public IAbility ability => this;

        public float remainTime { get; set; }

        public bool attached { get; private set; }

        public Sprite icon => defaultIcon;

        public float iconFillAmount => 0f;

        public bool iconFillFlipped => false;

        public int iconStacks => _stacks;

        public bool expired => false;

        public override IAbilityInstance CreateInstance(Character owner)
        {
            this.owner = owner;
            return this;
        }

        // The stacks are lost once _stackTimeout passes without a new one.
        public void UpdateTime(float deltaTime)
        {
            if (_stacks == 0) return;
            _stackTime += deltaTime;
            if (_stackTime >= _stackTimeout) ResetStack();
        }

        public void Refresh()
        {
        }

        public void Attach()
        {
            attached = true;
        }

        public void Detach()
        {
            attached = false;
            ResetStack();
        }

        // Ends a recorded attack; an attack that hit nothing loses the stacks.
        public void StopRecodingAttacks()
        {
            if (!_attacked) ResetStack();
            _attacked = false;
        }

        public void ResetStack()
        {
            _stacks = 0;
            _stackTime = 0f;
        }
    }
}
