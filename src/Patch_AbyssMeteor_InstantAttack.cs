// SKELETON (to be written): members only, so the plug-in builds.
using Characters;
using Characters.Gear.Items;
using HarmonyLib;

namespace ZalmeZo
{
    internal static class Patch_AbyssMeteor_InstantAttack
    {
        internal static void Install(Harmony h) { }
    }
}
