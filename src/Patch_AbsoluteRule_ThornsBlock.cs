// SKELETON (to be written): members only, so the plug-in builds.
using Characters;
using Characters.Gear.Items;
using HarmonyLib;

namespace ZalmeZo
{
    internal static class Patch_AbsoluteRule_ThornsBlock
    {
        internal static void Install(Harmony h) { }
    }
}
