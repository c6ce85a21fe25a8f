// Stand-in for the game (not the real game), written from the plug-in's callers.
using System;
using UnityEngine;

namespace Characters.Usables
{
    // An area on the ground that has an effect on who stands in it.
    public partial class EffectZone : MonoBehaviour
    {
    }
}
