using System;
using System.Linq;
using Characters;
using Characters.Gear.Items;
using Characters.Gear.Synergy;
using Characters.Gear.Weapons;
using Characters.Player;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ZalmeZo.Tests
{
    /// <summary>Builds stand-in game objects the way a scene holds them, and runs frames.</summary>
    public static class Game
    {
        /// <summary>Destroys every root object but the loader's, so a test starts with an empty scene.</summary>
        public static void Clear()
        {
            foreach (GameObject go in Object.FindObjectsOfType<GameObject>())
                if (go != null && go.transform.parent == null && go.name != "BepInEx_Manager") Object.DestroyImmediate(go);
        }

        /// <summary>
        /// A player holding the named weapons (the first in hand), with an inventory, health and
        /// status. Built inactive and then activated, so Awake sees a player.
        /// </summary>
        public static Character NewPlayer(params string[] weapons)
        {
            var go = new GameObject("Player");
            go.SetActive(false);
            go.AddComponent<CharacterHealth>();
            go.AddComponent<CharacterStatus>();
            go.AddComponent<Target>();
            Character ch = go.AddComponent<Character>();
            ch.type = Character.Type.Player;
            var invGo = new GameObject("Inventory");
            invGo.transform.SetParent(go.transform, false);
            Inventory inv = invGo.AddComponent<Inventory>();
            inv.item = invGo.AddComponent<ItemInventory>();
            inv.weapon = invGo.AddComponent<WeaponInventory>();
            inv.synergy = invGo.AddComponent<Synergy>();
            inv.upgrade = invGo.AddComponent<UpgradeInventory>();
            inv.quintessence = invGo.AddComponent<QuintessenceInventory>();
            foreach (string w in weapons.Length == 0 ? new[] { "Skul" } : weapons)
            {
                var wgo = new GameObject(w);
                wgo.transform.SetParent(invGo.transform, false);
                wgo.AddComponent<Weapon>();
            }
            ch.playerComponents = new PlayerComponents { inventory = inv };
            go.SetActive(true);
            return ch;
        }

        /// <summary>A monster (or another kind) with the given maximum health.</summary>
        public static Character NewMonster(string name = "Monster", double health = 100, Character.Type type = Character.Type.TrashMob)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            CharacterHealth hp = go.AddComponent<CharacterHealth>();
            hp.SetMaximumHealth(health);
            go.AddComponent<CharacterStatus>();
            go.AddComponent<Target>();
            Character ch = go.AddComponent<Character>();
            ch.type = type;
            go.SetActive(true);
            return ch;
        }

        public static Target TargetOf(Character c) => c.GetComponent<Target>();

        /// <summary>Runs frames for the given seconds at 60 frames a second.</summary>
        public static void Run(float seconds)
        {
            StandIn.Run((int)Math.Ceiling(seconds * 60));
        }
    }
}
