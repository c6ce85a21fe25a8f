// Stand-in for the game (not the real game), written from the plug-in's callers.
using Characters.Gear.Weapons;
using Characters;
using TMPro;
using UnityEngine;

namespace UI.Hud
{
    public partial class HeadupDisplay : MonoBehaviour
    {
        public AbilityIconDisplay abilityIconDisplay;

        private UI.GaugeBar _gaugeBar;

        // Shows the gauge of the player's current weapon on the gauge bar.
        private void UpdateGauge()
        {
            if (_gaugeBar == null) return;
            Weapon weapon = null;
            foreach (Character c in FindObjectsOfType<Character>())
            {
                if (c.type != Character.Type.Player || c.playerComponents == null || c.playerComponents.inventory == null) continue;
                if (c.playerComponents.inventory.weapon != null) weapon = c.playerComponents.inventory.weapon.current;
                break;
            }
            _gaugeBar.gauge = weapon != null ? weapon.gauge : null;
        }
    }

    public partial class AbilityIconDisplay : MonoBehaviour
    {
        private AbilityIcon _abilityIconPrefab;
    }

    public partial class AbilityIcon : MonoBehaviour
    {
        private TextMeshProUGUI _stackText;

        public Sprite icon { get; set; }

        public float fillAmount { get; set; }
    }
}
