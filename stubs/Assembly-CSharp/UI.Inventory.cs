// Stand-in for the game (not the real game), written from the plug-in's callers.
using System;
using Characters.Gear.Items;
using Characters.Gear;
using Characters.Player;
using Characters;
using Services;
using Singletons;
using UnityEngine.UI;
using UnityEngine;

namespace UI.Inventory
{
    // The inventory page: its nine cells show the first nine slots of the player's items.
    public partial class Panel : MonoBehaviour
    {
        private GearElement[] _items;

        private GearOption _gearOption;

        private Action _discardGear;

        private Action _swapSkill;

        public bool focused { get; set; }

        private void OnEnable()
        {
            UpdateGearInfo();
        }

        private void OnDisable()
        {
            ClearOption();
        }

        // Reading the discard / swap buttons is not modelled by the stand-in.
        private void Update()
        {
        }

        public void UpdateGearInfo()
        {
            ItemInventory inventory = PlayerItems();
            for (int i = 0; i < _items.Length; i++)
            {
                GearElement cell = _items[i];
                Item item = inventory != null && i < inventory.items.Count ? inventory.items[i] : null;
                if (item == null)
                {
                    cell.Deactivate();
                    cell.onSelected = ClearOption;
                    continue;
                }
                int index = i;
                cell.SetIcon(item.icon);
                cell.onSelected = () =>
                {
                    _gearOption.gameObject.SetActive(true);
                    _gearOption.Set(item);
                    _discardGear = () => inventory.Discard(index);
                };
            }
        }

        private void ClearOption()
        {
            if (_gearOption != null) _gearOption.gameObject.SetActive(false);
            _discardGear = null;
            _swapSkill = null;
        }

        private static ItemInventory PlayerItems()
        {
            Service service = Singleton<Service>.Instance;
            Character player = service != null && service.levelManager != null ? service.levelManager.player : null;
            return player != null && player.playerComponents != null && player.playerComponents.inventory != null ? player.playerComponents.inventory.item : null;
        }
    }

    public partial class GearElement : Selectable
    {
        private Sprite _icon;

        private Sprite _setImage;

        private RuntimeAnimatorController _setAnimator;

        public Action onSelected;

        public void SetIcon(Sprite icon)
        {
            _icon = icon;
        }

        // Shows the cell as empty.
        public void Deactivate()
        {
            _icon = null;
            DisableSetEffect();
        }

        public void SetSetImage(Sprite image)
        {
            _setImage = image;
        }

        public void SetSetAnimator(RuntimeAnimatorController animator)
        {
            _setAnimator = animator;
        }

        public void DisableSetEffect()
        {
            _setImage = null;
            _setAnimator = null;
        }
    }

    public partial class GearOption : MonoBehaviour
    {
        private Gear _gear;

        public void Set(Gear gear)
        {
            _gear = gear;
        }
    }
}
