// Stand-in for the game (not the real game), written from the plug-in's callers.
using System;
using Characters.Gear.Items;
using Characters.Player;
using Characters;
using Services;
using Singletons;
using UnityEngine;

namespace UI.GearPopup
{
    // The nine slots of the swap popup; they show the first nine slots of the player's items.
    public partial class ItemSelectNavigation : MonoBehaviour
    {
        private ItemSelectElement[] _items;

        public int selectedItemIndex { get; private set; }

        private void OnEnable()
        {
            selectedItemIndex = 0;
            ItemInventory inventory = ItemSelect.PlayerItems();
            for (int i = 0; i < _items.Length; i++)
            {
                Item item = inventory != null && i < inventory.items.Count ? inventory.items[i] : null;
                if (item != null) _items[i].SetIcon(item.icon);
                int index = i;
                _items[i].onSelected = () => selectedItemIndex = index;
            }
        }

        // Reading the navigation input is not modelled by the stand-in.
        private void Update()
        {
        }
    }

    // The popup offering to swap an inventory item for the item being picked up.
    public partial class ItemSelect : MonoBehaviour
    {
        private Item _item;

        public bool focused { get; set; }

        // Drops the item at index, puts the picked-up item in its slot and closes the popup.
        private void OnItemSelected(int index)
        {
            ItemInventory inventory = PlayerItems();
            if (inventory == null) return;
            inventory.Drop(index);
            inventory.EquipAt(_item, index);
            gameObject.SetActive(false);
        }

        internal static ItemInventory PlayerItems()
        {
            Service service = Singleton<Service>.Instance;
            Character player = service != null && service.levelManager != null ? service.levelManager.player : null;
            return player != null && player.playerComponents != null && player.playerComponents.inventory != null ? player.playerComponents.inventory.item : null;
        }
    }

    public partial class ItemSelectElement : MonoBehaviour
    {
        private Sprite _icon;

        public Action onSelected;

        public void SetIcon(Sprite icon)
        {
            _icon = icon;
        }
    }
}
