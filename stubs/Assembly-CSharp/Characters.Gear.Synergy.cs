// Stand-in for the game (not the real game), written from the plug-in's callers.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System;
using Characters.Cooldowns;
using Characters.Gear.Synergy.Inscriptions;
using UnityEngine;

namespace Characters.Gear.Synergy
{
    public partial class Synergy : MonoBehaviour
    {
        public readonly Characters.Gear.Synergy.Inscriptions.InscriptionsByKey inscriptions = new Characters.Gear.Synergy.Inscriptions.InscriptionsByKey();

        // Gives the bonuses of the current counts; the bonuses themselves are not simulated.
        public void UpdateBonus()
        {
        }
    }
}
