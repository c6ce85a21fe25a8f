// Stand-in for the game (not the real game), written from the plug-in's callers.
using System.Collections.Generic;
using Characters.Gear.Synergy.Inscriptions;
using Characters.Gear;
using Data;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine;

namespace GameResources
{
    // The game's texts by key; a key without a text comes back as itself.
    public static partial class Localization
    {
        private static readonly Dictionary<string, string> _strings = new Dictionary<string, string>();

        public static void SetString(string key, string text)
        {
            _strings[key] = text;
        }

        public static string GetLocalizedString(string key)
        {
            string text;
            return key != null && _strings.TryGetValue(key, out text) ? text : key;
        }

        public static string[] GetLocalizedStrings(params string[] keys)
        {
            var texts = new string[keys.Length];
            for (int i = 0; i < keys.Length; i++) texts[i] = GetLocalizedString(keys[i]);
            return texts;
        }
    }

    public partial class GearReference
    {
        public string name;

        public string guid;

        public string path;

        public bool obtainable;

        public bool needUnlock;

        public Rarity rarity;

        public Sprite icon;

        public Sprite unlockIcon;

        public Sprite thumbnail;

        public string displayNameKey;

        public GearRequest LoadAsync()
        {
            return new GearRequest(path);
        }
    }

    public partial class ItemReference : GearReference
    {
        public Inscription.Key prefabKeyword1;

        public Inscription.Key prefabKeyword2;

        public new ItemRequest LoadAsync()
        {
            return new ItemRequest(path);
        }
    }

    // Loads the gear prefab at an Addressables path.
    public partial class GearRequest
    {
        private readonly AsyncOperationHandle<GameObject> _handle;

        public GearRequest(string path)
        {
            _handle = Addressables.LoadAssetAsync<GameObject>(path);
        }

        public bool isDone => _handle.IsDone;

        public Gear asset => _handle.IsDone && _handle.Result != null ? _handle.Result.GetComponent<Gear>() : null;

        public void Release()
        {
            if (_handle.IsValid()) Addressables.Release(_handle);
        }
    }

    public partial class ItemRequest : GearRequest
    {
        public ItemRequest(string path) : base(path)
        {
        }
    }

    public partial class GearResource : ScriptableObject
    {
        private ItemReference[] _items = new ItemReference[0];

        private Sprite[] _gearThumbnails = new Sprite[0];

        private Sprite[] _skillIcons = new Sprite[0];

        public static GearResource instance { get; private set; }

        public ItemReference[] items => _items;

        public void Initialize()
        {
            instance = this;
        }

        public Sprite GetGearThumbnail(string name)
        {
            if (_gearThumbnails == null) return null;
            foreach (Sprite sprite in _gearThumbnails)
            {
                if (sprite != null && sprite.name == name) return sprite;
            }
            return null;
        }

        public bool TryGetItemReferenceByName(string name, out ItemReference reference)
        {
            foreach (ItemReference r in _items)
            {
                if (r != null && r.name == name)
                {
                    reference = r;
                    return true;
                }
            }
            reference = null;
            return false;
        }

        public Sprite GetSkillIcon(string name)
        {
            if (_skillIcons == null) return null;
            foreach (Sprite icon in _skillIcons)
                if (icon != null && icon.name == name) return icon;
            return null;
        }
    }

    // Releases an Addressables handle when its GameObject is destroyed.
    public partial class ReleaseAddressableHandleOnDestroy : MonoBehaviour
    {
        private AsyncOperationHandle<GameObject> _handle;

        public static void Reserve(GameObject gameObject, AsyncOperationHandle<GameObject> handle)
        {
            gameObject.AddComponent<ReleaseAddressableHandleOnDestroy>()._handle = handle;
        }

        private void OnDestroy()
        {
            if (_handle.IsValid()) Addressables.Release(_handle);
        }
    }

    public partial class CommonResource : ScriptableObject
    {
        [SerializeField] private PoolObject[] _currencyParticles = new PoolObject[0];

        public static CommonResource instance { get; private set; }

        public void Initialize()
        {
            instance = this;
        }

        // The particle prefab of the currency, by its type.
        public PoolObject GetCurrencyParticle(GameData.Currency.Type type)
        {
            int i = (int)type;
            return i < _currencyParticles.Length ? _currencyParticles[i] : null;
        }
    }
}
