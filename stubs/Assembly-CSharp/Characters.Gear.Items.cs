// Stand-in for the game (not the real game), written from the plug-in's callers.
using System.Collections.Generic;
using System;
using Characters.Abilities;
using Characters.Cooldowns;
using Characters.Gear.Synergy.Inscriptions;
using UnityEngine;

namespace Characters.Gear.Items
{
    public partial class Item : Characters.Gear.Gear
    {
        public Stat.Values stat = new Stat.Values();

        [SerializeField] private AbilityAttacher.Subcomponents _abilityAttacher;

        public BonusKeyword[] bonusKeyword = new BonusKeyword[0];

        public string[] setItemKeys;

        public Sprite setItemImage;

        public RuntimeAnimatorController setItemAnimator;

        public Inscription.Key keyword1;

        public Inscription.Key keyword2;

        public override Type type => Type.Item;

        // The item left its owner: its stat leaves the owner too.
        public void OnDropped()
        {
            if (owner != null && owner.stat != null && stat != null) owner.stat.DetachValues(stat);
            owner = null;
        }

        public partial class BonusKeyword
        {
        }
    }

    public partial interface IStackable
    {
        float stack { get; set; }
    }
}
