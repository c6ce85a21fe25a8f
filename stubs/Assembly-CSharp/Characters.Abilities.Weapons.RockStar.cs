// Stand-in for the game (not the real game), written from the plug-in's callers.
using Characters.Gear.Weapons.Gauges;
using UnityEngine;

namespace Characters.Abilities.Weapons.RockStar
{
    // Rock Star's passive. The stacks are _gauge: they build while the music plays and are
    // cleared when it stops. The band comes on stage at most once per _bandCooldownTime; that
    // cooldown runs at the owner's skill cooldown speed.
    public partial class RockStarPassive : Ability
    {
        [SerializeField] private float _bandCooldownTime = 80f;

        [SerializeField] private ValueGauge _gauge;

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        public partial class Instance : AbilityInstance<RockStarPassive>
        {
            private float _bandRemainTime;

            public Instance(Character owner, RockStarPassive ability) : base(owner, ability) { }

            public bool playing { get; set; }

            public float bandRemainTime => _bandRemainTime;

            // The music stops: the stacks are cleared.
            public void StopMusic()
            {
                playing = false;
                if (ability._gauge != null) ability._gauge.Set(0f);
            }

            // The band comes on stage unless its cooldown is running; true when it came.
            public bool CallBand()
            {
                if (_bandRemainTime > 0f) return false;
                _bandRemainTime = ability._bandCooldownTime;
                return true;
            }

            public override void UpdateTime(float deltaTime)
            {
                base.UpdateTime(deltaTime);
                if (_bandRemainTime > 0f)
                    _bandRemainTime = Mathf.Max(0f, _bandRemainTime - deltaTime * (float)owner.stat.GetFinal(Stat.Kind.SkillCooldownSpeed));
            }
        }
    }
}
