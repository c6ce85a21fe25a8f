using System.Collections.Generic;
using System.Reflection;
using Characters;
using Characters.Operations;
using Characters.Projectiles;
using Characters.Projectiles.Operations;
using HarmonyLib;
using UnityEngine;

namespace ZalmeZo
{
    // ======================================================================
    // 鬼牌眩晕（Joker stun）
    //
    // InstantAttack.Run(IProjectile) 前缀：投射物名以
    //   Gambler_BasicAttack_Card_Joker 开头时，经 StunInjector 往该
    //   InstantAttack 的 _operationInfo 容器里挂眩晕。
    //
    // 概率：StunChance = 100。
    // ======================================================================
    internal static class Patch_Gambler_JokerStun
    {
        private const string JokerPrefab = "Gambler_BasicAttack_Card_Joker";
        internal const int StunChance = 100;
        private static FieldInfo _fOpInfo;
        // 非鬼牌投射物缓存的上限
        private const int MemoCap = 4096;
        internal static void Install(Harmony h)
        {
            try
            {
                System.Type tIa = typeof(InstantAttack);
                // Exact signature, so Run overloads with other parameters are not patched.
                MethodInfo mRun = AccessTools.Method(tIa, "Run", new[] { typeof(IProjectile) });
                MethodInfo mPre = AccessTools.Method(typeof(Patch_Gambler_JokerStun), "RunPrefix",
                                                     new[] { tIa, typeof(IProjectile) });
                if (mRun == null || mPre == null)
                {
                    D.Err("[JOKER] 找不到 InstantAttack::Run(IProjectile) —— 鬼牌眩晕未安装");
                    return;
                }
                _fOpInfo = AccessTools.Field(tIa, "_operationInfo");
                // Patching needs Init to succeed, because Ensure returns false until the container
                // field is resolved.
                if (_fOpInfo == null || !StunInjector.Init())
                {
                    D.Err("[JOKER] 反射依赖缺失 —— 鬼牌眩晕未安装");
                    return;
                }
                h.Patch(mRun, prefix: new HarmonyMethod(mPre));
                D.Line("[JOKER][PATCHED] InstantAttack::Run（鬼牌引爆命中时 " + StunChance +
                       "% 施加眩晕）");
            }
            catch (System.Exception ex)
            {
                D.Err("[JOKER] Install 异常: " + ex);
            }
        }

        private static void RunPrefix(InstantAttack __instance, IProjectile projectile)
        {
            try
            {
                // The object cast makes this a plain reference test on the interface value.
                if (__instance == null || (object)projectile == null) return;
                var uo = projectile as UnityEngine.Object;
                if (uo == null) return;
                int id = uo.GetInstanceID();
                // Ids already known to be non-joker skip the name read.
                if (_notJoker.Contains(id)) return;
                string n;
                // If reading the name throws, this call is skipped and the id is not cached.
                try { n = uo.name; } catch { return; }
                // Ordinal prefix match, so "Gambler_BasicAttack_Card_Joker(Clone)" still matches.
                if (n == null || !n.StartsWith(JokerPrefab, System.StringComparison.Ordinal))
                {
                    // Past 4096 ids, new non-joker ids are no longer cached and are name-checked
                    // on every call.
                    if (_notJoker.Count < MemoCap) _notJoker.Add(id);
                    return;
                }
                // A prefix runs before Run, so the stun is already in place for this hit. Later
                // joker hits on the same InstantAttack find the ApplyStatus, and Ensure adds
                // nothing.
                StunInjector.Ensure(__instance, _fOpInfo, "鬼牌爆炸", StunChance);
            }
            catch (System.Exception ex)
            {
                if (D.Once("joker_pre_err")) D.Err("[JOKER] 注入异常: " + ex);
            }
        }

        private static readonly HashSet<int> _notJoker = new HashSet<int>();
    }
}
