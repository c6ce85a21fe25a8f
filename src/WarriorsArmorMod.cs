// SKELETON (to be written): members only, so the plug-in builds.
using Characters;
using Characters.Gear.Items;
using HarmonyLib;

namespace ZalmeZo
{
    internal static class WarriorsArmorMod
    {
        internal static void Init(Item item) { }
        internal static void Tick() { }
    }
}
