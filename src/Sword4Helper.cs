// SKELETON (to be written): members only, so the plug-in builds.
using Characters;
using Characters.Gear.Items;
using HarmonyLib;

namespace ZalmeZo
{
    internal static class Sword4Helper
    {
        internal static bool Is4(Character c) { return false; }
    }
}
