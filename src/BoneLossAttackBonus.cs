// SKELETON (to be written): members only, so the plug-in builds.
using Characters;
using Characters.Gear.Items;
using HarmonyLib;

namespace ZalmeZo
{
    internal static class BoneLossAttackBonus
    {
        internal static void Install(Harmony h) { }
        internal static void Tick() { }
        internal static void OnNewRun() { }
    }
}
