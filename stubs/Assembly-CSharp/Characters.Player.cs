// Stand-in for the game (not the real game), written from the plug-in's callers.
using System.Collections.Generic;
using System;
using Characters.Abilities;
using Characters.Cooldowns;
using Characters.Gear.Items;
using Characters.Gear.Quintessences;
using Characters.Gear.Synergy.Inscriptions;
using Characters.Gear.Upgrades;
using Characters.Gear.Weapons;
using Characters.Operations;
using Characters.Player;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Characters.Player
{
    public partial class PlayerComponents
    {
        public Inventory inventory;
    }

    public partial class WeaponInventory : MonoBehaviour
    {
        private Weapon[] _weapons = new Weapon[2];

        public Weapon current { get; private set; }

        public Weapon polymorphWeapon { get; internal set; }

        public Weapon polymorphOrCurrent => polymorphWeapon != null ? polymorphWeapon : current;

        // The weapons below the inventory fill the slots and are equipped; the first is held.
        private void Awake()
        {
            Weapon[] found = GetComponentsInChildren<Weapon>(true);
            for (int i = 0; i < found.Length && i < _weapons.Length; i++)
            {
                if (_weapons[i] == null) _weapons[i] = found[i];
                _weapons[i].owner = GetComponentInParent<Character>();
                _weapons[i].state = Characters.Gear.Gear.State.Equipped;
            }
            if (current == null) current = _weapons[0];
        }

        // Holds the weapon of the slot; the owner's abilities that end on a swap are removed.
        public void ChangeWeapon(int index)
        {
            if (index < 0 || index >= _weapons.Length || _weapons[index] == null) return;
            current = _weapons[index];
            Character owner = GetComponentInParent<Character>();
            CharacterAbilityManager abilities = owner != null ? owner.ability : null;
            if (abilities == null) return;
            for (int i = abilities.Count - 1; i >= 0; i--)
            {
                if (abilities[i].ability.removeOnSwapWeapon) abilities.Remove(abilities[i].ability);
            }
        }
    }

    public partial class Inventory : MonoBehaviour
    {
        public ItemInventory item;

        public WeaponInventory weapon;

        public Characters.Gear.Synergy.Synergy synergy;

        public UpgradeInventory upgrade;

        public QuintessenceInventory quintessence;

        // Recounts every inscription: the held items carrying its key, plus its bonusCount.
        public void UpdateSynergy()
        {
            if (synergy == null) return;
            foreach (Inscription.Key key in Inscription.keys)
            {
                if (key == Inscription.Key.None) continue;
                Inscription inscription = synergy.inscriptions[key];
                int count = inscription.bonusCount;
                if (item != null)
                {
                    foreach (Item it in item.items)
                    {
                        if (it == null) continue;
                        if (it.keyword1 == key) count++;
                        if (it.keyword2 == key) count++;
                    }
                }
                inscription.count = count;
            }
        }

        // Writes every slot of the save's item arrays from the same slot of the item list, so the
        // list must be at least as long as the arrays.
        public void Save()
        {
            Data.GameData.Save save = Data.GameData.Save.instance;
            if (save.items == null) return;
            for (int i = 0; i < save.items.length; i++)
            {
                Item it = item.items[i];
                IStackable stackable = it != null ? it.GetComponentInChildren<IStackable>() : null;
                save.items[i] = it != null ? it.name : null;
                save.itemStacks[i] = stackable != null ? stackable.stack : 0f;
                save.itemKeywords1[i] = it != null ? (int)it.keyword1 : 0;
                save.itemKeywords2[i] = it != null ? (int)it.keyword2 : 0;
            }
        }

        // Reads every slot of the save's item arrays into the same slot of the item list. Loading
        // the item prefabs is not modelled: an item already in the slot under the saved name gets
        // the saved keywords and stack.
        public void LoadFromSave()
        {
            Data.GameData.Save save = Data.GameData.Save.instance;
            if (save.items == null) return;
            for (int i = 0; i < save.items.length; i++)
            {
                Item it = item.items[i];
                if (it == null || it.name != save.items[i]) continue;
                it.keyword1 = (Inscription.Key)save.itemKeywords1[i];
                it.keyword2 = (Inscription.Key)save.itemKeywords2[i];
                IStackable stackable = it.GetComponentInChildren<IStackable>();
                if (stackable != null) stackable.stack = save.itemStacks[i];
            }
        }
    }

    public partial class ItemInventory : MonoBehaviour
    {
        public readonly List<Characters.Gear.Items.Item> items = new List<Characters.Gear.Items.Item>();

        // Puts the item in the slot; it now belongs to the character and gives it its stat.
        public void EquipAt(Item item, int index)
        {
            while (items.Count <= index) items.Add(null);
            items[index] = item;
            item.owner = GetComponentInParent<Character>();
            if (item.owner != null && item.owner.stat != null && item.stat != null) item.owner.stat.AttachValues(item.stat);
        }

        // Empties the slot; the item stays in the world where it is.
        public void Drop(int index)
        {
            if (items[index] == null) return;
            items[index] = null;
        }

        // Empties the slot and destroys the item; false when the slot holds nothing.
        public bool Discard(int index)
        {
            if (index < 0 || index >= items.Count || items[index] == null) return false;
            Item it = items[index];
            items[index] = null;
            Object.Destroy(it.gameObject);
            return true;
        }

        // Moves the items to the front, keeping their order and the slot count.
        public void Trim()
        {
            List<Item> held = items.FindAll(it => it != null);
            for (int i = 0; i < items.Count; i++) items[i] = i < held.Count ? held[i] : null;
        }
    }

    public partial class PlayerCriticalEffect : MonoBehaviour
    {
        [SerializeField] private CharacterOperation _vignette;
    }

    public partial class UpgradeInventory : MonoBehaviour
    {
        public readonly List<UpgradeObject> upgrades = new List<UpgradeObject>();
    }

    public partial class QuintessenceInventory : MonoBehaviour
    {
        public readonly List<Quintessence> items = new List<Quintessence>();
    }
}
