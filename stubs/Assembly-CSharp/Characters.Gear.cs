// Stand-in for the game (not the real game), written from the plug-in's callers.
using System.Collections.Generic;
using System;
using Characters.Cooldowns;
using GameResources;
using Level;
using UnityEngine;

namespace Characters.Gear
{
    public abstract partial class Gear : MonoBehaviour
    {
        public enum State { Dropped, Equipped, OnGround }

        public enum Type { Weapon, Item, Quintessence }

        public enum Tag { None }

        private string _displayNameKey;

        private Rarity _rarity;

        private Tag _gearTag;

        private string[] _groupItemKeys;

        private Sprite _icon;

        public DroppedGear dropped;

        public bool destructible = true;

        public Character owner { get; set; }

        public State state { get; set; }

        // The text key is "<type>/<gear name>/name", e.g. "item/CI-SlimeChest/name".
        public string displayNameKey
        {
            get { return _displayNameKey ?? type.ToString().ToLowerInvariant() + "/" + name + "/name"; }
            set { _displayNameKey = value; }
        }

        public string displayName => Localization.GetLocalizedString(displayNameKey);

        public abstract Type type { get; }

        public Rarity rarity
        {
            get { return _rarity; }
            set { _rarity = value; }
        }

        public Sprite icon => _icon;
    }
}
