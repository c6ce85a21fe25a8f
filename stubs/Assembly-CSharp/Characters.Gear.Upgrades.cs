// Stand-in for the game (not the real game), written from the plug-in's callers.
using Characters.Abilities;
using UnityEngine;

namespace Characters.Gear.Upgrades
{
    public partial class UpgradeObject : MonoBehaviour
    {
        [SerializeField] private Sprite _icon;

        public Sprite icon => _icon;

        // Attaches the abilities of the upgrade's components to the character.
        public void Attach(Character target)
        {
            foreach (AbilityComponent component in GetComponentsInChildren<AbilityComponent>(true))
            {
                if (component.ability != null) target.ability.Add(component.ability);
            }
        }
    }
}
