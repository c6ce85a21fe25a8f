// SKELETON (to be written): members only, so the plug-in builds.
using Characters;
using Characters.Gear.Items;
using HarmonyLib;

namespace ZalmeZo
{
    internal static class Patch_RavenLord_EssenceMagic
    {
        internal static void Tick(Character c) { }
        internal static void OnFeatherSwap() { }
        internal static Minion KeyPrefabOf(Characters.Operations.Summon.DespawnMinions op) { return null; }
        internal static void OnAbsorb(Character owner, Minion proto) { }
        internal static void OnEssenceUse(Characters.Gear.Quintessences.Quintessence q) { }
        internal static Minion MinionOf(Characters.Operations.Summon.SummonMinion op) { return null; }
        internal static bool SummonBlocked(Minion proto, Character owner) { return false; }
    }
}
