// Stand-in for the game (not the real game), written from the plug-in's callers.
using Characters.Gear.Weapons.Gauges;
using UI.Hud;
using UnityEngine;

namespace UI
{
    public partial class UIManager : MonoBehaviour
    {
        public UI.Hud.HeadupDisplay headupDisplay;
    }

    // The HUD bar that shows a gauge.
    public partial class GaugeBar : MonoBehaviour
    {
        public Gauge gauge { get; set; }
    }
}
