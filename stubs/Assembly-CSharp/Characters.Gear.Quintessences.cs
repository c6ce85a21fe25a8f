// Stand-in for the game (not the real game), written from the plug-in's callers.
using System.Collections.Generic;
using System;
using Characters.Cooldowns;
using UnityEngine;

namespace Characters.Gear.Quintessences
{
    // An essence: Use takes its cooldown when the cooldown allows (the effect is not simulated).
    public partial class Quintessence : Characters.Gear.Gear
    {
        private CooldownSerializer _cooldown = new CooldownSerializer();

        public override Type type => Type.Quintessence;

        public CooldownSerializer cooldown => _cooldown;

        private void Awake()
        {
        }

        public void Use()
        {
            if (!_cooldown.canUse) return;
            _cooldown.Consume();
        }
    }
}
