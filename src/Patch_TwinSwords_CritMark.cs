/*
 * Forces critical hits on enemies that the ChosenThiefDaggers instance holds in its _targets set.
 * A prefix on the instance's HandleOnGaveDamage handles each victim that is not player-side, is
 * already in _targets, and took non-zero damage. For such a victim it records an expiry of
 * Time.time plus ten seconds, keyed by the victim's Health instance ID. A prefix on
 * Health.TakeDamage looks up the receiving Health in that shared _expire table. While the mark is
 * live and the attacker is player-side or unknown, it sets the hit to critical. Expired marks are
 * removed only when they are looked up.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using HarmonyLib;
using Characters;
using Instance = Characters.Abilities.Items.ChosenThiefDaggers.Instance;

namespace ZalmeZo
{
    // ============================================================
    // 双剑：已在 _targets 中的敌人在标记窗口内受到的伤害必定暴击。
    // 做法：Instance.HandleOnGaveDamage 前缀对 _targets 中的目标记 Time.time + Duration 到期时间；
    // Health.TakeDamage 前缀对窗口内的受击伤害强制 critical=true。
    // 窗口用字典 + 到期时间隐式管理。
    // 仅对玩家一方（或无法确定）的攻击者生效，玩家及其召唤物不会被标记。
    // ============================================================
    internal static class Patch_TwinSwords_CritMark
    {
        /// <summary>
        /// Mark length in seconds of scaled game time, because both the write and the check use
        /// Time.time.
        /// </summary>
        private const float Duration = 10f;

        internal static void Install(Harmony h)
        {
            var t = typeof(Instance);
            // 1) HandleOnGaveDamage 前缀：目标已在 _targets 中时打标记
            try
            {
                // Each patch is attempted separately; without this first one no marks are ever
                // created, and the TakeDamage prefix only takes its early exit.
                var gave = AccessTools.Method(t, "HandleOnGaveDamage", new Type[]
                {
                    typeof(ITarget),
                    typeof(Damage).MakeByRefType(),
                    typeof(Damage).MakeByRefType(),
                    typeof(double)
                }, null);
                // The instance is taken as object and the arguments as an array, with the victim
                // at index 0 and the dealt amount at index 3.
                var winPre = AccessTools.Method(typeof(Patch_TwinSwords_CritMark), nameof(WindowPrefix), new Type[] { typeof(object), typeof(object[]) }, null);
                if (gave == null || winPre == null)
                {
                    D.Err("[TWINSW] HandleOnGaveDamage 未找到（method=" + (gave != null) + " patch=" + (winPre != null) + "）→ 必暴标记未安装");
                }
                else
                {
                    h.Patch(gave, prefix: new HarmonyMethod(winPre));
                    D.Line("[TWINSW][PATCHED] ChosenThiefDaggers+Instance::HandleOnGaveDamage（减速窗口建立时打必暴标记）");
                }
            }
            catch (Exception e) { D.Err("[TWINSW] Install HandleOnGaveDamage 异常: " + e.Message); }

            // 2) Health.TakeDamage(ref Damage, out double) 前缀
            try
            {
                // Exact parameter types select the TakeDamage(ref Damage, out double) overload;
                // out parameters are also by-ref types, which is why both use MakeByRefType.
                var td = typeof(Health).GetMethod("TakeDamage", BindingFlags.Public | BindingFlags.Instance, null,
                    new Type[] { typeof(Damage).MakeByRefType(), typeof(double).MakeByRefType() }, null);
                var cpre = AccessTools.Method(typeof(Patch_TwinSwords_CritMark), nameof(CritPrefix));
                if (td == null || cpre == null)
                {
                    D.Err("[TWINSW] Health::TakeDamage 未找到（method=" + (td != null) + " prefix=" + (cpre != null) + "）→ 必暴不生效");
                }
                else
                {
                    h.Patch(td, prefix: new HarmonyMethod(cpre));
                    D.Line("[TWINSW][PATCHED] Health::TakeDamage（标记期内暴击率拉满）");
                }
            }
            catch (Exception e) { D.Err("[TWINSW] Install TakeDamage 异常: " + e.Message); }
        }

        // 标记字典：健康实例 ID → 失效时间（Time.time）
        private static readonly Dictionary<int, float> _expire = new Dictionary<int, float>();

        // HandleOnGaveDamage 前缀：target 已在 _targets 中且本次有实际伤害才打标记
        private static void WindowPrefix(object __instance, object[] __args)
        {
            try
            {
                // A null Enabled setting counts as enabled here, as in the daggers gate patch.
                if (GearMod.Enabled != null && !GearMod.Enabled.Value) return;
                if (__instance == null || __args == null || __args.Length < 4) return;
                var target = __args[0] as ITarget;
                if (target == null) return;
                var victim = target.character;
                if (victim == null || victim.health == null) return;
                // 受害者是玩家或玩家召唤物时不加窗口
                if (victim.type == Character.Type.Player || victim.type == Character.Type.PlayerMinion) return;
                // 本次必须有实际伤害
                double d = 0;
                try { d = Convert.ToDouble(__args[3]); } catch { }
                // Any non-zero amount passes, negatives included; a value that fails conversion
                // stays 0 and is skipped.
                if (d == 0) return;
                // 只管 _targets 中的目标
                if (_targetsField == null) _targetsField = AccessTools.Field(typeof(Instance), "_targets");
                var set = _targetsField == null ? null : _targetsField.GetValue(__instance) as HashSet<Character>;
                // The set is read before the original handler runs for this hit.
                if (set == null || !set.Contains(victim)) return;
                // Above 512 entries the whole table is dropped, live marks included, which ends
                // every current window at once.
                if (_expire.Count > 512) _expire.Clear();
                // Keyed by the Health's ID because CritPrefix only receives the Health. Every
                // qualifying hit overwrites the expiry; for example, hits at 3s and 8s leave the
                // mark ending at 18s.
                _expire[victim.health.GetInstanceID()] = Time.time + Duration;
                _marks++;
                if (_marks <= 5 || (_marks % 100) == 0)
                    D.Line("[TWINSW] 减速窗口建立 " + victim.name + " → " + Duration + "s 内必暴（不刷新，第 " + _marks + " 次）");
            }
            catch (Exception e) { GearMod.TickError("TwinSwords.Window", e); }
        }

        private static int _marks;

        // _targets 反射缓存（私有 HashSet<Character>）
        private static FieldInfo _targetsField;

        // TakeDamage(ref Damage, out double) Prefix：标记期内强制暴击
        private static void CritPrefix(Health __instance, ref Damage damage)
        {
            try
            {
                // Fast exit for the common case, since this prefix runs on every TakeDamage call.
                if (_expire.Count == 0) return;
                var key = __instance.GetInstanceID();
                float exp;
                if (!_expire.TryGetValue(key, out exp)) return;
                // A mark stops applying once Time.time reaches its expiry; a mark set to 18.0 is
                // removed at exactly 18.0.
                if (Time.time >= exp) { _expire.Remove(key); return; }
                if (damage.critical) return;
                // 只对玩家一方（或无法确定）的攻击者生效
                Character atk = null;
                try { atk = damage.attacker.character; } catch { }
                // A null attacker character counts as player-side, so damage with no resolvable
                // attacker is also forced critical; only non-player attackers leave the hit
                // unchanged.
                if (atk != null && atk.type != Character.Type.Player && atk.type != Character.Type.PlayerMinion) return;
                damage.critical = true;
                // Both the flag and the chance are set, and a chance already at 1 or above is left
                // as it is.
                if (damage.criticalChance < 1d) damage.criticalChance = 1d;
            }
            catch (Exception e) { GearMod.TickError("TwinSwords.Crit", e); }
        }
    }
}
