// Stand-in for the game (not the real game), written from the plug-in's callers.
using Characters.Gear.Weapons.Gauges;
using UnityEngine;

namespace Characters.Operations.Gauge
{
    // Adds _amount to _gaugeWithValue.
    public partial class AddGaugeValue : CharacterOperation
    {
        [SerializeField] private ValueGauge _gaugeWithValue;

        [SerializeField] private float _amount;

        public override void Run(Character owner)
        {
            Run();
        }

        public void Run()
        {
            if (_gaugeWithValue != null) _gaugeWithValue.Add(_amount);
        }
    }
}
