/*
 * Raises the wound chance of on-hit status abilities for a player holding the third or fourth
 * skeleton sword. It does this by rewriting the private _chance field of ApplyStatusOnGaveDamage
 * through reflection, just before an ability instance handles a dealt hit. Install looks up the
 * _chance and _status fields and the OnGaveDamage method once, then attaches Prefix. If any lookup
 * fails, nothing is patched, so the cached fields are never null when Prefix runs. Prefix filters
 * by status kind, by the owner's weapon and by the current value, then writes the new chance into
 * the shared ability object.
 */
using System;
using System.Reflection;
using Characters;
using Characters.Abilities;
using Characters.Gear.Weapons;
using HarmonyLib;

namespace ZalmeZo
{
    /// <summary>
    /// 骷髅剑普攻创伤几率：3 世 10% → 15%，4 世 10% → 20%。
    /// 在 ApplyStatusOnGaveDamage.Instance.OnGaveDamage 之前，把创伤（Wound）能力的 _chance 改成本档位。
    /// 只认玩家、当前武器是 Skeleton_Sword_3 / Skeleton_Sword_4、且原值正好是 10 的能力；其他武器不动。
    /// </summary>
    internal static class Patch_SkeletonSword4_WoundChance
    {
        private const string Sword3 = "Skeleton_Sword_3";
        private const int VanillaChance = 10;
        private const int Sword3Chance = 15;
        private const int Sword4Chance = 20;

        private static FieldInfo _fChance;
        private static FieldInfo _fStatus;
        private static int _log;
        private static int _err;

        internal static void Install(Harmony h)
        {
            try
            {
                Type abilityType = typeof(ApplyStatusOnGaveDamage);
                _fChance = AccessTools.Field(abilityType, "_chance");
                _fStatus = AccessTools.Field(abilityType, "_status");
                MethodInfo target = AccessTools.Method(typeof(ApplyStatusOnGaveDamage.Instance), "OnGaveDamage");
                MethodInfo pre = AccessTools.Method(typeof(Patch_SkeletonSword4_WoundChance), nameof(Prefix));
                // All four lookups must succeed, because Prefix reads both cached fields on every
                // call and would fail on a null FieldInfo.
                if (target == null || pre == null || _fChance == null || _fStatus == null)
                {
                    D.Err("[SWORD-WOUND] 缺件 —— 普攻创伤几率未改（target=" + (target != null) + ", pre=" + (pre != null)
                        + ", fc=" + (_fChance != null) + ", fs=" + (_fStatus != null) + "）");
                    return;
                }
                h.Patch(target, prefix: new HarmonyMethod(pre));
                D.Line("[SWORD-WOUND][PATCHED] ApplyStatusOnGaveDamage::OnGaveDamage（骷髅剑普攻创伤 10% → 3 世 "
                    + Sword3Chance + "% / 4 世 " + Sword4Chance + "%）");
            }
            catch (Exception e) { D.Err("[SWORD-WOUND] Install 异常: " + e); }
        }

        /// <summary>
        /// The ability object itself is changed, so the new chance stays for later hits. Only an
        /// exact 10 is rewritten: a changed value is left alone on later calls.
        /// </summary>
        private static void Prefix(ApplyStatusOnGaveDamage.Instance __instance)
        {
            try
            {
                if (__instance == null) return;
                ApplyStatusOnGaveDamage ab = __instance.ability;
                Character owner = __instance.owner;
                // A null playerComponents is treated as a non-player owner, and the method returns
                // without touching the ability.
                if (ab == null || owner == null || owner.playerComponents == null) return;
                // The status info decides which abilities are changed: only one whose ApplyInfo
                // kind is Wound passes, so other status-on-hit abilities keep their own chance.
                CharacterStatus.ApplyInfo info = _fStatus.GetValue(ab) as CharacterStatus.ApplyInfo;
                if (info == null || info.kind != CharacterStatus.Kind.Wound) return;

                int chance;
                // The fourth sword is checked first. Example: a player on Skeleton_Sword_4 hitting
                // with an ability at 10 gets 20, one on Skeleton_Sword_3 gets 15, and any other
                // weapon returns with nothing changed.
                if (Sword4Helper.Is4(owner)) chance = Sword4Chance;
                else if (IsSword3(owner)) chance = Sword3Chance;
                else return;

                int current = (int)_fChance.GetValue(ab);
                // Once rewritten, the value is no longer 10, so later hits skip both the write and
                // the log below.
                if (current != VanillaChance) return;
                _fChance.SetValue(ab, chance);
                // The counter limits logging to the first eight rewrites.
                if (_log++ < 8)
                    D.Line("[SWORD-WOUND] 普攻创伤几率 " + current + "% → " + chance + "%（" + Dominator.CurrentWeapon(owner).name + "）");
            }
            catch (Exception e) { if (_err++ < 3) D.Err("[SWORD-WOUND] Prefix 异常: " + e.Message); }
        }

        /// <summary>当前武器是 Skeleton_Sword_3（去掉 "(Clone)" 后整名相等）。</summary>
        private static bool IsSword3(Character c)
        {
            return Sword4Helper.Holds(c, Sword3);
        }
    }
}
