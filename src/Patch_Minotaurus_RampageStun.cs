/*
 * Temporarily doubles a 10% status chance on ApplyStatus operations while
 * Patch_Minotaurus_RampageBuff.Active is true. Install patches both Run overloads with a prefix
 * and the shared Postfix. Each prefix filters by which character is involved and then calls Bump.
 * Bump uses reflection to rewrite the private _chance field from 10 to 20 and records 10 in
 * Harmony's __state. Postfix reads __state and puts 10 back, so the chance is raised only for the
 * duration of one Run call.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Characters.Operations;

namespace ZalmeZo
{
    /// <summary>
    /// 大地粉碎后的"眩晕提升"：在 Patch_Minotaurus_RampageBuff 的窗口内，
    /// ApplyStatus 的眩晕概率若为 10，则在执行前临时改为 20，执行后恢复为 10。
    /// 同时挂 ApplyStatus::Run 的两个重载（施加者+目标 / 仅目标）。
    /// </summary>
    internal static class Patch_Minotaurus_RampageStun
    {
        /// <summary>
        /// Reflected handle to ApplyStatus._chance. Bump looks it up on first use and reuses it
        /// afterwards, and Postfix relies on it already being set.
        /// </summary>
        private static FieldInfo _chance;
        /// <summary>
        /// _hits counts raises and is exposed through Hits. _err limits how often the D.Warn calls
        /// in Bump run.
        /// </summary>
        private static int _hits, _err;

        internal static int Hits { get { return _hits; } }

        internal static void Install(Harmony h)
        {
            try
            {
                Type t = typeof(ApplyStatus);
                MethodInfo owner  = AccessTools.Method(t, "Run", new Type[] { typeof(Characters.Character), typeof(Characters.Character) });
                MethodInfo target = AccessTools.Method(t, "Run", new Type[] { typeof(Characters.Character) });

                // These parameter lists must match the private prefix and postfix signatures
                // exactly, including the by-ref __state, or the lookup returns null.
                MethodInfo pOwner  = AccessTools.Method(typeof(Patch_Minotaurus_RampageStun), "PrefixOwner",  new Type[] { typeof(ApplyStatus), typeof(Characters.Character), typeof(Characters.Character), typeof(int).MakeByRefType() });
                MethodInfo pTarget = AccessTools.Method(typeof(Patch_Minotaurus_RampageStun), "PrefixTarget", new Type[] { typeof(ApplyStatus), typeof(Characters.Character), typeof(int).MakeByRefType() });
                MethodInfo post    = AccessTools.Method(typeof(Patch_Minotaurus_RampageStun), "Postfix",      new Type[] { typeof(ApplyStatus), typeof(int) });

                if (pOwner == null || pTarget == null || post == null)
                {
                    D.Err("[MINO-BUFF] 找不到 Prefix/Postfix 方法 —— 眩晕提升未安装");
                    return;
                }

                int patched = 0;
                // Each overload is patched independently, so if one overload is missing the other
                // is still patched.
                if (owner != null)  { h.Patch(owner,  new HarmonyMethod(pOwner),  new HarmonyMethod(post)); patched++; }
                if (target != null) { h.Patch(target, new HarmonyMethod(pTarget), new HarmonyMethod(post)); patched++; }

                if (patched > 0)
                    D.Line("[MINO-BUFF][PATCHED] ApplyStatus::Run 重载 " + patched + "/2（大地粉碎后 10s 内地震眩晕 10 -> 20）");
                else
                    D.Err("[MINO-BUFF] ApplyStatus::Run 两个重载都没找到 —— 眩晕提升未安装");
            }
            catch (Exception ex)
            {
                D.Err("[MINO-BUFF] 安装眩晕补丁失败: " + ex);
            }
        }

        // ---- prefix：施加者重载要求施加者是玩家，仅目标重载要求目标不是玩家 ----
        private static void PrefixOwner(ApplyStatus __instance, Characters.Character __0, Characters.Character __1, ref int __state)
        {
            __state = 0;
            if (!Patch_Minotaurus_RampageBuff.Active) return;
            Characters.Character pl = Patch_Minotaurus_RampageBuff.Player();
            // In the two-character overload, the first argument __0 must be the player itself. The
            // one-character overload below instead requires a target other than the player.
            if (__0 == null || pl == null || !object.ReferenceEquals(__0, pl)) return;
            Bump(__instance, ref __state);
        }

        private static void PrefixTarget(ApplyStatus __instance, Characters.Character __0, ref int __state)
        {
            __state = 0;
            if (!Patch_Minotaurus_RampageBuff.Active) return;
            Characters.Character pl = Patch_Minotaurus_RampageBuff.Player();
            if (__0 == null || pl == null || object.ReferenceEquals(__0, pl)) return;
            Bump(__instance, ref __state);
        }

        private static void Bump(ApplyStatus operation, ref int state)
        {
            try
            {
                if (operation == null) return;
                if (!Patch_Minotaurus_RampageBuff.Active) return;
                if (_chance == null) _chance = AccessTools.Field(typeof(ApplyStatus), "_chance");
                if (_chance == null) { if (_err++ < 2) D.Warn("[MINO-BUFF] 找不到 ApplyStatus._chance 字段"); return; }

                object v = _chance.GetValue(operation);
                if (!(v is int)) return;
                int orig = (int)v;
                // Only an exact 10 is raised. Any other chance is left alone and __state stays 0,
                // which makes Postfix skip the restore.
                if (orig != 10) return;

                _chance.SetValue(operation, 20);
                state = orig;
                _hits++;
                if (_hits <= 8) D.Line("[MINO-BUFF] 地震眩晕概率 10 -> 20（窗口内，累计 " + _hits + " 次）");
            }
            catch (Exception ex)
            {
                if (_err++ < 3) D.Warn("[MINO-BUFF] Bump 异常: " + ex.Message);
            }
        }

        private static void Postfix(ApplyStatus __instance, int __state)
        {
            // __state equals 10 only when Bump changed the field, so operations that were never
            // raised are not written to.
            if (__state != 10 || _chance == null || __instance == null) return;
            try { _chance.SetValue(__instance, __state); } catch { }
        }
    }
}
