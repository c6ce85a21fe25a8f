// SKELETON (to be written): members only, so the plug-in builds.
using Characters;
using Characters.Gear.Items;
using HarmonyLib;

namespace ZalmeZo
{
    internal static class UpgradeAgingTime
    {
        internal static void FrameUpdate() { }
        internal static void Tick() { }
    }
}
