// SKELETON (to be written): members only, so the plug-in builds.
using Characters;
using Characters.Gear.Items;
using HarmonyLib;

namespace ZalmeZo
{
    internal static class Patch_Prisoner_KeepPassive
    {
        internal static void Install(Harmony h) { }
        internal static void Tick(float dt) { }
    }
}
