using System;
using Characters;
using HarmonyLib;

namespace ZalmeZo
{
    /// <summary>
    /// Postfix on CharacterStatus.Apply: while the player holds the Miracle Grail, a Wound the
    /// player applies successfully is applied once more with the same ApplyInfo.
    /// </summary>
    // 奇迹之杯：施加创伤时额外再施加一次
    [HarmonyPatch(typeof(CharacterStatus), nameof(CharacterStatus.Apply), new Type[] { typeof(Character), typeof(CharacterStatus.ApplyInfo) })]
    internal static class Patch_MiracleGrail_ApplyTwice
    {
        // 持有奇迹之杯时为 true（GearMod.RefreshWeaponArmed 设置）。
        internal static bool Armed;

        // 最近醒来的玩家：只有他施加的创伤才再施加一次。
        private static Character _player;
        private static bool _reentrant;
        private static int _count, _err;

        internal static void OnPlayerAwaken(Character c)
        {
            if (c != null) _player = c;
        }

        private static void Postfix(CharacterStatus __instance, Character __0, CharacterStatus.ApplyInfo __1, bool __result)
        {
            // _reentrant stops the Apply below from triggering yet another one, so each wound
            // gets exactly one extra application.
            if (!Armed || _reentrant || !__result) return;
            try
            {
                if (__instance == null || __1 == null || __1.kind != CharacterStatus.Kind.Wound) return;
                if (__0 == null || !ReferenceEquals(__0, _player)) return;
                _reentrant = true;
                try
                {
                    __instance.Apply(__0, __1);
                    _count++;
                    // Logs the first 5 repeats, then every 100th.
                    if (_count <= 5 || _count % 100 == 0)
                        D.Line("[GRAIL] 奇迹之杯：创伤再施加一次 → '" + __instance.name + "'（累计 " + _count + " 次）");
                }
                finally { _reentrant = false; }
            }
            catch (Exception ex) { if (_err++ < 3) D.Err("[GRAIL] Postfix 异常：" + ex.Message); }
        }
    }
}
