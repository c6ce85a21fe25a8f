/*
 * Keeps the thorn bush from hitting the player and player minions by prefixing
 * ThornBush.Attack(Character) and refusing the call for those targets. Any other target, a null
 * target or an error inside the prefix lets the original attack run.
 */
using System;
using System.Reflection;
using Characters;
using Characters.Abilities.Upgrades;
using HarmonyLib;

namespace ZalmeZo
{
    /// <summary>
    /// 偏执的荆棘丛只伤敌人：ThornBush.Attack 前缀，目标是玩家或玩家召唤物（友军）时整次跳过。
    /// </summary>
    internal static class Patch_AbsoluteRule_ThornsBlock
    {
        private static int _blocked;
        private static int _err;

        internal static void Install(Harmony h)
        {
            try
            {
                // The patch is applied only when both the Attack(Character) overload and the
                // private Prefix are found by reflection.
                var m = AccessTools.Method(typeof(ThornBush), "Attack", new[] { typeof(Character) });
                var pre = typeof(Patch_AbsoluteRule_ThornsBlock).GetMethod("Prefix", BindingFlags.Static | BindingFlags.NonPublic);
                if (m == null || pre == null)
                {
                    D.Err("[THORNS] 找不到 ThornBush::Attack(Character) —— 荆棘丛仍会伤到玩家（m=" + (m != null) + ", pre=" + (pre != null) + "）");
                    return;
                }
                h.Patch(m, prefix: new HarmonyMethod(pre));
                D.Line("[THORNS][PATCHED] ThornBush::Attack —— 偏执：荆棘丛不伤玩家与友军");
            }
            catch (Exception e) { D.Err("[THORNS] 安装失败：" + e); }
        }

        /// <summary>返回 false = 这一下不打。</summary>
        private static bool Prefix(Character target)
        {
            try
            {
                if (target == null) return true;
                if (target.type != Character.Type.Player && target.type != Character.Type.PlayerMinion) return true;
                _blocked++;
                if (_blocked <= 3) D.Line("[THORNS] 荆棘丛打到 " + target.name + "（" + target.type + "）→ 挡掉");
                // Returning false from a Harmony prefix skips the original Attack, so the hit
                // never happens.
                return false;
            }
            catch (Exception e)
            {
                if (_err++ < 3) D.Err("[THORNS] Prefix 异常：" + e.Message);
                // On error the original runs, so thorns then behave as normal.
                return true;
            }
        }
    }
}
