using System;
using System.Reflection;
using Characters;
using Characters.Actions;
using Characters.Operations;
using Characters.Projectiles;
using HarmonyLib;
using ProjectileInstantAttack = Characters.Projectiles.Operations.InstantAttack;

namespace ZalmeZo
{
    /// <summary>
    /// 高等术士·深渊陨星 2 级（AbyssMeteor_2）：只有「蓄力期间坠落的小型陨石」算普攻伤害。
    ///
    /// 蓄力 = 玩家正在跑的动作是 AbyssMeteor_2 的 ChargeAction，且当前 Motion 不是松手后的结算动作
    /// （_earlyFinish / _finish）。这段时间里玩家的技能命中（小陨石）在 Run 之前把 _hitInfo 的
    /// 动作类型 Skill → Basic，Run 之后改回，所以松手后的大陨石仍是技能伤害。
    /// 本类挂投射物的 InstantAttack（坠落的陨石），并提供蓄力判定与改写；
    /// 技能的 InstantAttack 由 Patch_AbyssMeteor_InstantAttack 挂。
    /// </summary>
    internal static class Patch_HighWarlock_MeteorAsBasic
    {
        private const string MeteorSkill = "AbyssMeteor_2";

        private static FieldInfo _fEarly, _fFinish, _fMotionType, _fProjectileHit;
        private static int _log;
        private static int _err;

        internal static void Install(Harmony h)
        {
            try
            {
                _fEarly = AccessTools.Field(typeof(ChargeAction), "_earlyFinish");
                _fFinish = AccessTools.Field(typeof(ChargeAction), "_finish");
                _fMotionType = AccessTools.Field(typeof(HitInfo), "_motionType");
                _fProjectileHit = AccessTools.Field(typeof(ProjectileInstantAttack), "_hitInfo");
                MethodInfo run = AccessTools.Method(typeof(ProjectileInstantAttack), "Run", new[] { typeof(IProjectile) });
                MethodInfo pre = AccessTools.Method(typeof(Patch_HighWarlock_MeteorAsBasic), nameof(Prefix));
                MethodInfo post = AccessTools.Method(typeof(Patch_HighWarlock_MeteorAsBasic), nameof(Postfix));
                if (run == null || pre == null || post == null || _fEarly == null || _fFinish == null
                    || _fMotionType == null || _fProjectileHit == null)
                {
                    D.Err("[METEOR] 缺件 —— 小陨石普攻化未安装（run=" + (run != null) + ", early=" + (_fEarly != null)
                        + ", finish=" + (_fFinish != null) + ", mt=" + (_fMotionType != null) + ", hit=" + (_fProjectileHit != null) + "）");
                    return;
                }
                h.Patch(run, new HarmonyMethod(pre), new HarmonyMethod(post));
                D.Line("[METEOR][PATCHED] Projectiles.Operations.InstantAttack::Run（深渊陨星 2 级：蓄力期间坠落的小陨石 → 普攻伤害）");
            }
            catch (Exception e) { D.Err("[METEOR] Install 异常: " + e); }
        }

        /// <summary>__state holds the HitInfo that was rewritten, so the postfix puts back only that.</summary>
        private static void Prefix(ProjectileInstantAttack __instance, IProjectile projectile, ref HitInfo __state)
        {
            __state = null;
            try
            {
                if (__instance == null || projectile == null || !Charging(projectile.owner)) return;
                __state = ToBasic(_fProjectileHit.GetValue(__instance) as HitInfo);
            }
            catch (Exception e) { if (_err++ < 3) D.Err("[METEOR] Prefix 异常: " + e.Message); }
        }

        private static void Postfix(HitInfo __state)
        {
            Restore(__state);
        }

        /// <summary>
        /// The player is charging AbyssMeteor_2: the running motion belongs to a ChargeAction of that
        /// name and is not one of its finish motions. Null-safe; any failure gives false.
        /// </summary>
        internal static bool Charging(Character owner)
        {
            try
            {
                if (owner == null || owner.playerComponents == null || _fEarly == null || _fFinish == null) return false;
                Motion m = owner.runningMotion;
                if (m == null || !m.running) return false;
                ChargeAction ca = m.action as ChargeAction;
                if (ca == null) return false;
                // prefab 实例名可能带 "(Clone)"，去掉后整名比较。
                string n = ca.gameObject.name;
                if (string.IsNullOrEmpty(n)) return false;
                int clone = n.IndexOf("(Clone)", StringComparison.Ordinal);
                if (clone >= 0) n = n.Substring(0, clone).Trim();
                if (n != MeteorSkill) return false;
                return !ReferenceEquals(_fEarly.GetValue(ca), m) && !ReferenceEquals(_fFinish.GetValue(ca), m);
            }
            catch { return false; }
        }

        /// <summary>
        /// A skill hit becomes a basic-attack hit; returns the HitInfo changed, or null when it was
        /// not a skill hit (nothing changed).
        /// </summary>
        internal static HitInfo ToBasic(HitInfo hi)
        {
            if (hi == null || hi.motionType != Damage.MotionType.Skill) return null;
            _fMotionType.SetValue(hi, Damage.MotionType.Basic);
            if (_log++ < 6) D.Line("[METEOR] 蓄力期间小陨石命中 → 普攻伤害（Skill → Basic）");
            return hi;
        }

        /// <summary>Puts a HitInfo changed by ToBasic back to a skill hit.</summary>
        internal static void Restore(HitInfo hi)
        {
            try
            {
                if (hi != null) _fMotionType.SetValue(hi, Damage.MotionType.Skill);
            }
            catch (Exception e) { if (_err++ < 3) D.Err("[METEOR] 还原异常: " + e.Message); }
        }
    }
}
