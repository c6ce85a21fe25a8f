/*
 * Reworks the BoneShield upgrade. A prefix on UpgradeObject.Attach empties its stat tables through
 * UpgradeAgingMod.ClearStats, and a prefix on Health.TakeDamage spends bone currency to cancel
 * hits on a player who holds it. Holding is checked on every hit with UpgradeAgingTime.Holds
 * against the player's upgrade list, so unequipping ends the block with no extra state. A blocked
 * hit returns false to Harmony, which skips the original TakeDamage and uses __result as its
 * return value.
 */
using System;
using System.Reflection;
using Characters;
using Characters.Abilities;
using Characters.Gear.Upgrades;
using Data;
using HarmonyLib;

namespace ZalmeZo
{
    /// <summary>
    /// 改造·骨盾（BoneShield）：
    ///   1. 原效果取消：Attach 前清空能力上名为 _stat / _statValues 的 Stat.Values
    ///   2. 持有骨盾的玩家每次受到伤害：碎骨够 3 个就花掉 3 个、这一下完全抵消；不足 3 个则照常受伤、一个不花
    /// 每损失 3 个碎骨的攻击加成由 BoneLossAttackBonus 负责。
    /// </summary>
    internal static class UpgradeBoneShieldMod
    {
        /// <summary>
        /// Also the amount taken from the bone balance for each cancelled hit.
        /// </summary>
        internal const int BonesPerHit = 3;

        private static bool _logged;
        private static int _blocked;
        private static int _err;

        internal static void Install(Harmony h)
        {
            try
            {
                var mAttach = AccessTools.Method(typeof(UpgradeObject), "Attach", new[] { typeof(Character) });
                var pre = typeof(UpgradeBoneShieldMod).GetMethod("Prefix", BindingFlags.Static | BindingFlags.NonPublic);
                var mTake = AccessTools.Method(typeof(Health), "TakeDamage", new[] { typeof(Damage).MakeByRefType(), typeof(double).MakeByRefType() });
                var preTake = typeof(UpgradeBoneShieldMod).GetMethod("HitPrefix", BindingFlags.Static | BindingFlags.NonPublic);
                if (mAttach == null || pre == null || mTake == null || preTake == null)
                {
                    D.Err("[BSHIELD] 缺件 —— 骨盾改造未安装（m=" + (mAttach != null) + ", pre=" + (pre != null)
                        + ", take=" + (mTake != null) + ", preTake=" + (preTake != null) + "）");
                    return;
                }
                h.Patch(mAttach, prefix: new HarmonyMethod(pre));
                D.Line("[PATCHED] UpgradeObject::Attach —— 骨盾：取消原效果（改为碎骨抵挡）");
                h.Patch(mTake, prefix: new HarmonyMethod(preTake));
                D.Line("[BSHIELD][PATCHED] Health::TakeDamage —— 骨盾：每次受击消耗 " + BonesPerHit + " 个碎骨完全抵消");
            }
            catch (Exception e) { D.Err("[BSHIELD] 安装失败：" + e); }
        }

        /// <summary>Attach 前把骨盾（名里含 BoneShield）身上的 Stat.Values 清空，原效果作废。</summary>
        private static void Prefix(UpgradeObject __instance)
        {
            try
            {
                if (__instance == null) return;
                string n = __instance.name;
                // An ordinal substring test, so any upgrade whose object name contains BoneShield
                // is emptied.
                if (string.IsNullOrEmpty(n) || n.IndexOf("BoneShield", StringComparison.Ordinal) < 0) return;
                int cleared = UpgradeAgingMod.ClearStats(__instance);
                if (!_logged)
                {
                    _logged = true;
                    if (cleared > 0) D.Line("[BSHIELD] 骨盾已改造：清空 " + cleared + " 个 Stat.Values（原效果作废）→ 改为每次受击消耗 " + BonesPerHit + " 个碎骨完全抵消");
                    else D.Err("[BSHIELD] 没找到 Stat.Values 字段 —— 原效果可能没被清掉");
                }
            }
            catch (Exception e)
            {
                if (_err++ < 3) D.Err("[BSHIELD] Prefix 异常：" + e.Message);
            }
        }

        /// <summary>
        /// 持有骨盾的玩家受击：花掉 3 个碎骨，伤害置空、原方法跳过（返回 false，不扣血）。
        /// 碎骨不足 3 个：一个不花，照常受伤。
        /// </summary>
        private static bool HitPrefix(Health __instance, ref Damage damage, ref bool __result)
        {
            try
            {
                // Hits that are already cancelled or have no positive amount pass through without
                // spending bones.
                if (__instance == null || damage.@null || damage.amount <= 0) return true;
                Character p = __instance.owner;
                // Only Player-type owners whose upgrade list has a name containing BoneShield are
                // shielded; everyone else takes the original path.
                if (p == null || p.type != Character.Type.Player || !UpgradeAgingTime.Holds(p, "BoneShield")) return true;
                // Consume is the gate: when it returns false, the hit goes through unchanged.
                // Example: with 5 bones, a hit is cancelled at a cost of 3.
                if (!GameData.Currency.bone.Consume(BonesPerHit)) return true;
                // The Damage is also marked null, so any later code reading it sees the hit as
                // cancelled.
                damage.@null = true;
                // TakeDamage reports false for a blocked hit.
                __result = false;
                _blocked++;
                // Logs the first five blocks, then every fiftieth.
                if (_blocked <= 5 || _blocked % 50 == 0)
                    D.Line("[BSHIELD] 骨盾抵消一次受击（消耗 " + BonesPerHit + " 碎骨，剩 " + GameData.Currency.bone.balance + "，第 " + _blocked + " 次）");
                return false;
            }
            catch (Exception e)
            {
                if (_err++ < 3) D.Err("[BSHIELD] HitPrefix 异常：" + e.Message);
                // On an exception the original runs, so a failure here never blocks damage.
                return true;
            }
        }
    }
}
