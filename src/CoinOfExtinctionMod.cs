// SKELETON (to be written): members only, so the plug-in builds.
using Characters;
using Characters.Gear.Items;
using HarmonyLib;

namespace ZalmeZo
{
    internal static class CoinOfExtinctionMod
    {
        internal static bool DiagOn { get { return false; } }
        internal static bool AllowRefresh { get { return true; } }
        internal static bool HoldsCoin { get; set; }
        internal static string Describe(Character c) { return ""; }
        internal static void OnSkillStart(Character c) { }
        internal static void Tick() { }
        internal static void Init(Item item) { }
    }
}
