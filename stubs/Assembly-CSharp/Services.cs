// Stand-in for the game (not the real game), written from the plug-in's callers.
using System.Collections.Generic;
using FX;
using GameResources;
using Level;
using Singletons;
using UnityEngine;

namespace Services
{
    public partial class Service : MonoBehaviour
    {
        public LevelManager levelManager;

        public GearManager gearManager;

        public FloatingTextSpawner floatingTextSpawner;
    }

    public partial class GearManager : MonoBehaviour
    {
        private GearArray<ItemReference> _items;

        // Builds the item drop pool from the obtainable items of GearResource.
        public void Initialize()
        {
            GearResource resource = GearResource.instance;
            _items = new GearArray<ItemReference>(resource != null ? resource.items : new ItemReference[0]);
        }

        public ItemReference GetItemByKey(string key)
        {
            GearResource resource = GearResource.instance;
            return resource != null && resource.TryGetItemReferenceByName(key, out ItemReference reference) ? reference : null;
        }

        public ItemReference GetItemToTake(System.Random random, Rarity rarity)
        {
            if (_items == null) return null;
            ItemReference[] pool = _items.Array[(int)rarity];
            return pool.Length == 0 ? null : pool[random.Next(pool.Length)];
        }

        // The stand-in has no weapon pool.
        public GearReference GetWeaponToTake(System.Random random, Rarity rarity)
        {
            return null;
        }

        // The stand-in has no quintessence pool.
        public GearReference GetQuintessenceToTake(System.Random random, Rarity rarity)
        {
            return null;
        }
    }

    // Gear references grouped by rarity: Array[(int)rarity] holds the references of that rarity.
    public partial class GearArray<T> where T : GearReference
    {
        public GearArray(IEnumerable<T> references)
        {
            int count = 0;
            foreach (Rarity r in System.Enum.GetValues(typeof(Rarity))) count = System.Math.Max(count, (int)r + 1);
            var buckets = new List<T>[count];
            for (int i = 0; i < count; i++) buckets[i] = new List<T>();
            foreach (T reference in references)
            {
                if (reference != null && reference.obtainable) buckets[(int)reference.rarity].Add(reference);
            }
            Array = new T[count][];
            for (int i = 0; i < count; i++) Array[i] = buckets[i].ToArray();
        }

        public T[][] Array { get; }
    }
}
