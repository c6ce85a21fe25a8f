// SKELETON (to be written): members only, so the plug-in builds.
using Characters;
using Characters.Gear.Items;
using HarmonyLib;

namespace ZalmeZo
{
    internal static class Patch_MiracleGrail_ApplyTwice
    {
        internal static bool Armed;
        internal static void OnPlayerAwaken(Character c) { }
    }
}
