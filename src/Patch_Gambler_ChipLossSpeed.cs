/*
 * Gives the gambler a timed movement-speed bonus whenever the chip count drops. Install attaches a
 * postfix to GamblerPassive.Instance.HandleOnChanged(float,float). The postfix compares the two
 * arguments and, on a decrease, attaches or updates a timed stat entry on the owner for Seconds
 * seconds. The Values object holding the bonus is built on first use and the same instance is
 * passed on every later drop.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Characters.Abilities.Weapons.Gambler;

namespace ZalmeZo
{
    // ==================================================================
    // 筹码减少时移速 +100%，持续 7 秒
    //   对 GamblerPassive.Instance::HandleOnChanged(float,float) 做 Postfix：
    //   新值小于旧值时给角色挂（或刷新）一条限时属性。
    // ==================================================================
    internal static class Patch_Gambler_ChipLossSpeed
    {
        /// <summary>
        /// This is the amount used in the PercentPoint category; the log text presents it as +100%.
        /// </summary>
        private const float MoveSpeedPP = 1f;
        private const float Seconds = 7f;
        /// <summary>
        /// This caps how many drops are logged through GamblerChips.Want.
        /// </summary>
        private const int LogLimit = 12;

        private static Characters.Stat.Values _buff;
        private static int _log;

        internal static void Install(Harmony h)
        {
            try
            {
                var tInst = typeof(GamblerPassive.Instance);
                var mChanged = AccessTools.Method(tInst, "HandleOnChanged", new Type[] { typeof(float), typeof(float) });
                // The postfix is looked up with the instance type plus two floats, matching the
                // parameters of its declaration below.
                var mPost = AccessTools.Method(typeof(Patch_Gambler_ChipLossSpeed), nameof(Postfix),
                                               new Type[] { tInst, typeof(float), typeof(float) });
                // If either method is missing, nothing is patched and the bonus never applies.
                if (mChanged == null || mPost == null)
                {
                    D.Err("[CHIPLOSS] 找不到 HandleOnChanged(float,float) —— 掉筹码移速未安装");
                    return;
                }

                h.Patch(mChanged, postfix: new HarmonyMethod(mPost));
                D.Line("[CHIPLOSS][PATCHED] GamblerPassive.Instance::HandleOnChanged（筹码减少 → 移速 +100% / 7 秒）");
            }
            catch (Exception e) { D.Err("[CHIPLOSS] 安装失败: " + e); }
        }

        // __0 = 旧值，__1 = 新值
        private static void Postfix(GamblerPassive.Instance __instance, float __0, float __1)
        {
            try
            {
                // The 0.0001 tolerance makes equal values count as no loss. A change from 5 to 5
                // returns here, while a change from 5 to 4 continues.
                if (__1 >= __0 - 0.0001f) return; // 没有减少

                var owner = __instance != null ? __instance.owner : null;
                if (owner == null || owner.stat == null) return;

                // The shared buff is built once and reused, so each call hands
                // AttachOrUpdateTimedValues the same object.
                if (_buff == null)
                {
                    _buff = new Characters.Stat.Values(new Characters.Stat.Value[]
                    {
                        new Characters.Stat.Value(Characters.Stat.Category.PercentPoint, Characters.Stat.Kind.MovementSpeed, MoveSpeedPP)
                    });
                }
                owner.stat.AttachOrUpdateTimedValues(_buff, Seconds, null);

                // The log line prints the old value, the new value and the difference.
                if (GamblerChips.Want(ref _log, LogLimit))
                    D.Line("[CHIPLOSS] 筹码 " + __0 + " → " + __1 + "（掉 " + (__0 - __1) + " 枚）→ 移速 +100% / 7 秒");
            }
            catch (Exception e) { if (D.Once("chiploss_post")) D.Err("[CHIPLOSS] Postfix 异常: " + e); }
        }
    }
}
