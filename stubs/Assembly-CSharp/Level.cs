// Stand-in for the game (not the real game), written from the plug-in's callers.
using System.Collections.Generic;
using System.Collections;
using System;
using Characters.Abilities;
using Characters.Gear.Items;
using Characters.Gear.Weapons;
using Characters.Gear;
using Characters;
using Data;
using FX;
using GameResources;
using Services;
using Singletons;
using UnityEngine;

namespace Level
{
    public partial class LevelManager : MonoBehaviour
    {
        public Chapter currentChapter;

        public Character player { get; set; }

        public void Save()
        {
            if (player != null && player.playerComponents != null && player.playerComponents.inventory != null)
                player.playerComponents.inventory.Save();
        }

        public void LoadFromSave()
        {
            if (player != null && player.playerComponents != null && player.playerComponents.inventory != null)
                player.playerComponents.inventory.LoadFromSave();
        }

        public Item DropItem(ItemRequest gearRequest, Vector3 position)
        {
            Item prefab = gearRequest.asset as Item;
            if (prefab == null) return null;
            Item item = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
            item.name = prefab.name;
            return item;
        }

        public Gear DropGear(GearRequest gearRequest, Vector3 position)
        {
            Gear prefab = gearRequest.asset;
            if (prefab == null) return null;
            Gear gear = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
            gear.name = prefab.name;
            return gear;
        }

        public void ResetGame()
        {
            ResetGame(default(Chapter.Type));
        }

        // Starts a new run from the chapter; the stand-in has no scenes to load.
        public void ResetGame(Chapter.Type chapter)
        {
        }
    }

    // A gear lying in the world; interacting with it loots it.
    public partial class DroppedGear : InteractiveObject
    {
        public int price;

        public SpriteRenderer spriteRenderer;

        public DropMovement dropMovement;

        public float additionalPopupUIOffsetY;

        public event Action<Character> onLoot;

        public event Action<Character> onDestroy;

        public override void InteractWith(Character character)
        {
            onLoot?.Invoke(character);
        }
    }

    public partial class Potion : DroppedGear
    {
        [SerializeField] private int _healAmount;

        // Picking the orb up heals the character and uses the orb.
        public override void InteractWith(Character character)
        {
            character.health.Heal(_healAmount);
            Destroy(gameObject);
        }
    }

    public partial class DroppedPurchasableReward : MonoBehaviour
    {
        public int price;

        public GameData.Currency.Type priceCurrency;
    }

    public partial class PurchasablePotion : DroppedPurchasableReward
    {
        [SerializeField] private int _healAmount;

        public void InteractWith(Character character)
        {
            character.health.Heal(_healAmount);
            Destroy(gameObject);
        }
    }

    public partial class AbilityBuff : MonoBehaviour
    {
        [SerializeField] private AbilityComponent _ability;

        // The looting character gets the buff's ability and the pickup is used up: taken out of the
        // world (the looted object itself stays valid to the callers of Loot).
        public void Loot(Character character)
        {
            if (_ability != null) character.ability.Add(_ability.ability);
            gameObject.SetActive(false);
        }
    }

    public partial class Map : MonoBehaviour
    {
        private static Map _instance;

        private Gate _gate1;

        private Gate _gate2;

        public EnemyWaveContainer waveContainer;

        public static Map Instance
        {
            get
            {
                if (_instance == null) _instance = FindObjectOfType<Map>();
                return _instance;
            }
        }
    }

    public partial class EnemyWaveContainer : MonoBehaviour
    {
        // Remain: enemies of the map are still there; Cleared: all are gone.
        public enum State { Remain, Cleared }

        public State state;

        // The enemies under the container, the inactive ones too.
        public List<Character> GetAllEnemies()
        {
            return new List<Character>(GetComponentsInChildren<Character>(true));
        }
    }

    public partial class Gate : MonoBehaviour
    {
    }

    public partial class Chapter
    {
        public enum Type
        {
            RuinsShield,
            RushShieldPlus,
            SacredRuins,
            RushSacredRuinsPlus,
            UnreachableRuins,
            RushUnreachableRuinsPlus,
        }

        public Type type;

        public int stageIndex;

        public StageInfo currentStage;

        public Map map;
    }

    public partial class StageInfo
    {
        public int pathIndex;

        public RarityPossibilities gearPossibilities;
    }

    public partial class Settings
    {
        // The rarity of a container, by the rarity rolled for the stage.
        public readonly Dictionary<Rarity, RarityPossibilities> containerPossibilities = new Dictionary<Rarity, RarityPossibilities>();

        public static Settings instance { get; } = new Settings();
    }

    public abstract partial class InteractiveObject : MonoBehaviour
    {
        private SoundInfo _interactSound;

        public bool activated { get; private set; }

        public void Activate()
        {
            activated = true;
        }

        public void Deactivate()
        {
            activated = false;
        }

        public abstract void InteractWith(Character character);
    }

    public partial class BossChest : InteractiveObject
    {
        private Transform _dropPoint;

        private Rarity _rarity;

        // Opens the chest and drops an item, a weapon and a quintessence from the gear pools.
        public override void InteractWith(Character character)
        {
            Deactivate();
            StartCoroutine(CDropRewards());
        }

        private IEnumerator CDropRewards()
        {
            Service service = Singleton<Service>.Instance;
            System.Random random = new System.Random();
            GearReference[] references =
            {
                service.gearManager.GetItemToTake(random, _rarity),
                service.gearManager.GetWeaponToTake(random, _rarity),
                service.gearManager.GetQuintessenceToTake(random, _rarity)
            };
            Vector3 position = _dropPoint != null ? _dropPoint.position : transform.position;
            foreach (GearReference reference in references)
            {
                if (reference == null) continue;
                GearRequest request = reference.LoadAsync();
                while (!request.isDone) yield return null;
                service.levelManager.DropGear(request, position);
            }
        }
    }

    public partial class DropMovement : MonoBehaviour
    {
        private const float HorizontalInterval = 1f;

        private float _multipleRewardMovement;

        public float horizontalSpeed;

        public float maxHorizontalDistance;

        public void Pause()
        {
            enabled = false;
        }

        public void Move()
        {
            enabled = true;
        }

        public void SetMultipleRewardMovement(float movement)
        {
            _multipleRewardMovement = movement;
        }

        // Spreads the drops HorizontalInterval apart, centred on where they are.
        public static void SetMultiDropHorizontalInterval(List<DropMovement> dropMovements)
        {
            float centre = (dropMovements.Count - 1) / 2f;
            for (int i = 0; i < dropMovements.Count; i++)
            {
                Transform t = dropMovements[i].transform;
                t.position = t.position + new Vector3((i - centre) * HorizontalInterval, 0f, 0f);
            }
        }
    }

    // A dropped manatech part; cooldownReducingAmount is how much cooldown it takes off.
    public partial class DroppedManatechPart : MonoBehaviour
    {
        public float cooldownReducingAmount { get; set; }

        public PoolObject poolObject => GetComponent<PoolObject>();
    }

    public partial class DroppedSuperManatechPart : MonoBehaviour
    {
        public PoolObject poolObject => GetComponent<PoolObject>();
    }

    // The prisoner's chest: the weapon it was opened for, and the skill series and grade it gives.
    public partial class PrisonerChest : MonoBehaviour
    {
        public Weapon weapon;

        public PrisonerSkillInfosByGrade skills;

        public SkillInfo skillInfo;
    }

    // A dropped skill scroll; it teaches skillInfo of series skills to weapon.
    public partial class PrisonerSkillScroll : MonoBehaviour
    {
        public Weapon weapon { get; private set; }

        public PrisonerSkillInfosByGrade skills { get; private set; }

        public SkillInfo skillInfo { get; private set; }

        public void SetSkillInfo(Weapon weapon, PrisonerSkillInfosByGrade skills, SkillInfo skillInfo)
        {
            this.weapon = weapon;
            this.skills = skills;
            this.skillInfo = skillInfo;
        }
    }
}
