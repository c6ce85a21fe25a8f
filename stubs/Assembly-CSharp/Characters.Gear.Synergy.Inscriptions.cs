// Stand-in for the game (not the real game), written from the plug-in's callers.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections;
using System;
using Characters.Abilities;
using Characters.Cooldowns;
using GameResources;
using Level;
using Services;
using Singletons;
using UnityEngine;

namespace Characters.Gear.Synergy.Inscriptions
{
    // count = items carrying the key as keyword1/keyword2 + bonusCount (recomputed by Inventory.UpdateSynergy).
    public partial class Inscription
    {
        // The plug-in's gear rules write keys as numbers (Duel 7, Execution 10, Treasure 32, and
        // others in 1..36 it never names); the other named keys stay clear of those numbers.
        public enum Key
        {
            None,
            Poisoning = 40,
            AbsoluteZero,
            MagicTool,
            WeaponCore,
            Treasure = 32,
            Passive = 44,
            Critical,
            Extract,
            Basis_Empower,
            HandBehemoth_Liger_1,
            HeadAmmut_3,
            NPC_HyperionChair,
            Mythology_Rathalos_2,
            Arson,
            Duel = 7,
            Execution = 10,
        }

        public static readonly ReadOnlyCollection<Key> keys = Array.AsReadOnly((Key[])Enum.GetValues(typeof(Key)));

        public Key key;

        public int count;

        public int bonusCount;

        public int step;
    }

    // The inscriptions by key.
    public partial class InscriptionsByKey
    {
        private readonly Dictionary<Inscription.Key, Inscription> _map = new Dictionary<Inscription.Key, Inscription>();

        public Inscription this[Inscription.Key key]
        {
            get
            {
                Inscription i;
                if (!_map.TryGetValue(key, out i)) _map[key] = i = new Inscription { key = key };
                return i;
            }
        }
    }

    public abstract partial class InscriptionInstance : MonoBehaviour
    {
        public Inscription keyword;
    }

    public partial class Treasure : InscriptionInstance
    {
        private TreasureChest _set4chest;

        private IAbility _hasChest;

        // Gives the chest-carrying ability to one random trash mob of the current map.
        public void AttachReward(System.Random random)
        {
            Map map = Map.Instance;
            if (map == null || map.waveContainer == null || _hasChest == null) return;
            List<Character> mobs = map.waveContainer.GetAllEnemies().FindAll(c => c != null && c.type == Character.Type.TrashMob && c.ability != null);
            if (mobs.Count == 0) return;
            mobs[random.Next(mobs.Count)].ability.Add(_hasChest);
        }
    }

    public partial class TreasureChest : InteractiveObject
    {
        private Transform _dropPoint;

        private Rarity _rarity;

        public override void InteractWith(Character character)
        {
            Deactivate();
            Drop();
        }

        public void InteractWithByPressing(Character character)
        {
            if (activated) InteractWith(character);
        }

        // Drops an item of the chest's rarity, taken from the gear pools, at the drop point.
        public void Drop()
        {
            Service service = Singleton<Service>.Instance;
            ItemReference reference = service.gearManager.GetItemToTake(new System.Random(), _rarity);
            if (reference != null) StartCoroutine(CDrop(service.levelManager, reference.LoadAsync()));
        }

        private IEnumerator CDrop(LevelManager levelManager, ItemRequest request)
        {
            while (!request.isDone) yield return null;
            levelManager.DropItem(request, _dropPoint != null ? _dropPoint.position : transform.position);
        }
    }

    // The manatech inscription: the parts it drops and how much cooldown a part takes off.
    public partial class Manatech : MonoBehaviour
    {
        [SerializeField] private DroppedManatechPart _manatechPart;

        [SerializeField] private DroppedSuperManatechPart _superManatechPart;

        [SerializeField] private float _cooldownReducingAmount;
    }
}
