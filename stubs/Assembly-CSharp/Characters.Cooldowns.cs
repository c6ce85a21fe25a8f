// Stand-in for the game (not the real game), written from the plug-in's callers.
using System;
using Characters.Gear.Weapons.Gauges;
using UnityEngine;

namespace Characters.Cooldowns
{
    // A time cooldown with stacks: each use takes a stack, and a stack comes back every cooldownTime.
    public partial class Time
    {
        public float cooldownTime;

        public float remainTime;

        public int stacks { get; set; }

        public int maxStack { get; set; } = 1;

        public bool canUse => stacks > 0;

        public void Consume()
        {
            if (stacks <= 0) return;
            if (stacks == maxStack) remainTime = cooldownTime;
            stacks--;
        }

        public void Update(float deltaTime)
        {
            if (stacks >= maxStack) return;
            remainTime -= deltaTime;
            if (remainTime > 0) return;
            stacks++;
            remainTime = stacks < maxStack ? cooldownTime : 0;
        }

        // Cuts the running cooldown by a share of cooldownTime (1 = all of it); a finished cooldown gives a stack back.
        public void ReduceCooldownPercent(float percent)
        {
            if (stacks >= maxStack) return;
            remainTime -= cooldownTime * percent;
            if (remainTime > 0f) return;
            stacks++;
            remainTime = stacks < maxStack ? cooldownTime : 0f;
        }
    }

    [Serializable]
    public partial class CooldownSerializer
    {
        public enum Type { None, Time, Gauge, Simple }

        private Type _type = Type.Time;

        private float _cooldownTime;

        private int _maxStack = 1;

        private Time _time;

        private Gauge _gauge;

        private int _requiredAmount;

        public Type type
        {
            get { return _type; }
            set { _type = value; }
        }

        public Time time
        {
            get
            {
                if (_time == null) _time = new Time { cooldownTime = _cooldownTime, maxStack = _maxStack, stacks = _maxStack };
                return _time;
            }
        }

        public bool canUse
        {
            get
            {
                if (_type == Type.Time || _type == Type.Simple) return time.canUse;
                if (_type == Type.Gauge) return _gauge == null || _gauge.canUse;
                return true;
            }
        }

        public Gauge gauge => _gauge;

        public void Consume()
        {
            if (_type == Type.Time || _type == Type.Simple) time.Consume();
            else if (_type == Type.Gauge && _gauge != null) _gauge.Consume();
        }
    }

    // A cooldown paid from a weapon gauge: usable once the gauge holds _requiredAmount.
    public partial class Gauge
    {
        private ValueGauge _gauge;

        private float _requiredAmount;

        public bool canUse => _gauge != null && _gauge.currentValue >= _requiredAmount;

        public void Consume()
        {
            if (_gauge != null) _gauge.Add(-_requiredAmount);
        }
    }
}
