// Stand-in for the game (not the real game), written from the plug-in's callers.
using System.Collections.Generic;
using System;
using Characters.Cooldowns;
using UnityEngine;

namespace Characters.Gear.Weapons.Gauges
{
    public partial class ValueGauge : Gauge
    {
        private float _currentValue;

        private float _maxValue = 100f;

        public System.Action<float, float> onChanged;

        private GaugeInfo _baseBarGaugeColor;

        private GaugeInfo _scoundBarGaugeColor;

        [SerializeField] private float _initialValue;

        // Extra gain: a gain of a is a * (1 + the multiplier's total).
        public readonly Sum<float> multiplier = new Sum<float>();

        public float currentValue => _currentValue;

        public float maxValue
        {
            get { return _maxValue; }
            set { _maxValue = value; }
        }

        public override float gaugePercent => _maxValue > 0f ? _currentValue / _maxValue : 0f;

        // Clamps to [0, maxValue] and raises onChanged(old, new).
        public void Set(float value)
        {
            float old = _currentValue;
            _currentValue = Mathf.Clamp(value, 0f, _maxValue);
            if (onChanged != null) onChanged(old, _currentValue);
        }

        public void Add(float amount)
        {
            if (amount > 0f) amount *= 1f + (float)multiplier.total;
            Set(_currentValue + amount);
        }

        private void Awake()
        {
            Set(_initialValue);
        }
    }

    public abstract partial class Gauge : MonoBehaviour
    {
        public Color defaultBarColor { get; set; }

        public virtual float gaugePercent => 0f;

        public virtual string displayText => string.Empty;

        public virtual Color barColor => defaultBarColor;

        public bool secondBar { get; set; }

        public partial class GaugeInfo
        {
        }
    }
}
