// SKELETON (to be written): members only, so the plug-in builds.
using Characters;
using Characters.Gear.Items;
using HarmonyLib;

namespace ZalmeZo
{
    internal static class GenieDashCombo
    {
        internal static void SkillEcho(Characters.Actions.Action action) { }
        internal static bool DashEchoes(Characters.Operations.Summon.SummonOperationRunner runner, Character owner) { return true; }
    }
}
