/*
 * Adds a percentage bonus to the player's hits on burning targets when the current weapon's name
 * carries a Wizard_2, Wizard_3 or Wizard_4 tier. Tick has to be called repeatedly: it keeps
 * OnGiveDamage registered on the current player instance and calls Resolve, which turns the weapon
 * name into the cached _bonus through BonusOf. OnGiveDamage repeats the same
 * resubscribe-and-resolve step itself, then scales Damage.percentMultiplier for burning targets.
 * The static fields are the only state shared between the two entry points, including a time-based
 * throttle and a total cap for diagnostic lines.
 */
using System;
using Characters;
using Characters.Gear.Weapons.Gauges;
using UnityEngine;

namespace ZalmeZo
{
    /// <summary>
    /// 贤者武器（名字含 Wizard_2/3/4）对燃烧中目标的伤害 +10/+15/+20%。
    /// 方式：以优先级 0 订阅玩家的 onGiveDamage，目标 <c>status.IsApplying(Burn)</c> 为真时
    /// 把 <c>Damage.percentMultiplier</c> 乘以 (1+b)。诊断开关打开时按节流输出逐击日志。
    /// </summary>
    internal static class Patch_Sage_BurnAmplify
    {
        /// <summary>
        /// Compared by reference with the current player, so the handler is moved to a new instance
        /// instead of being added a second time to the same one.
        /// </summary>
        private static Character _sub;                       // 当前订阅的角色(读档/房间切换重新订阅)
        private static string _name;
        /// <summary>
        /// Written only by Resolve from BonusOf; 0 means the handler leaves damage untouched.
        /// </summary>
        private static float _bonus;                         // 2档=0.10 / 3=0.15 / 4=0.20
        /// <summary>
        /// Shared by Tick and OnGiveDamage, so warnings from either one use up the other's small
        /// allowance.
        /// </summary>
        private static int _warned;
        private static float _logNext;                       // 诊断节流
        private static int _logLeft = 3000;                    // 诊断总上限

        internal static void Tick()
        {
            try
            {
                var p = Patch_ManeOfBeastKing._player;
                // With no player, the cached name and bonus are cleared so a later player starts
                // with a fresh Resolve.
                if (p == null) { _sub = null; _name = null; _bonus = 0f; return; }
                // 角色对象变化后重新订阅
                if (_sub != p)
                {
                    if (_sub != null)
                    {
                        // Removal failures on the old character are swallowed so they cannot stop
                        // the new subscription below.
                        try { _sub.onGiveDamage.Remove(OnGiveDamage); } catch { }
                    }
                    p.onGiveDamage.Add(0, OnGiveDamage);
                    _sub = p;
                    _name = null; _bonus = 0f;
                    if (GearMod.Diag != null && GearMod.Diag.Value)
                        D.Line("[SAGE+] 已订阅 onGiveDamage（玩家=" + p.name + "），逐击诊断已开启");
                }
                // Runs on every tick, but Resolve returns at once while the weapon name is
                // unchanged.
                Resolve(p);
            }
            catch (Exception e)
            {
                if (_warned++ < 2) D.Warn("[SAGE+] Tick 异常：" + e.Message);
            }
        }

        private static void Resolve(Character p)
        {
            var w = Dominator.CurrentWeapon(p);
            string nm = w != null ? w.name : null;
            // A null name equals a null _name here, so having no weapon keeps whatever _bonus is
            // already cached.
            if (string.Equals(nm, _name, StringComparison.Ordinal)) return;   // 同武器不刷日志
            _name = nm;
            _bonus = BonusOf(nm);
            if (_bonus > 0f) D.Line("[SAGE+] " + nm + " → 对火伤目标伤害 +" + (_bonus * 100f).ToString("0.#") + "%");
        }

        /// <summary>
        /// 名字中 "Wizard" 后紧跟 "_2"/"_3"/"_4"（且其后不是数字）时分别返回 0.10/0.15/0.20，否则 0。
        /// 用 IndexOf 而非 StartsWith，名字前面可以带其它前缀。
        /// </summary>
        private static float BonusOf(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0f;
            int i = name.IndexOf("Wizard", StringComparison.Ordinal);
            if (i < 0) return 0f;
            // Example: for "Prefix_Wizard_3", i is 7, p is 13 and points at '_', c is '3', k runs
            // past the end, so the result is 0.15.
            int p = i + 6;                                   // Wizard 长度 6
            if (p >= name.Length || name[p] != '_') return 0f;
            if (p + 1 >= name.Length) return 0f;
            char c = name[p + 1];
            if (c != '2' && c != '3' && c != '4') return 0f;
            // "Wizard_23" is rejected because the character after the tier digit is another digit.
            int k = p + 2; if (k < name.Length && name[k] >= '0' && name[k] <= '9') return 0f; // 排除多位数字档
            if (c == '2') return 0.10f;
            if (c == '3') return 0.15f;
            return 0.20f;                                    // '4'
        }

        /// <summary>
        /// onGiveDamage 回调：目标燃烧中时把 percentMultiplier 乘以 (1+b)；始终返回 false。
        /// </summary>
        private static bool OnGiveDamage(ITarget target, ref Damage damage)
        {
            try
            {
                var p = Patch_ManeOfBeastKing._player;
                if (p == null) return false;
                // The callback can fire before the next Tick. The handler moves to the current
                // player here, and the cached weapon name is reset so Resolve recomputes for it.
                if (_sub != p) // 玩家实例已变，退掉旧订阅并订阅新玩家
                {
                    if (_sub != null) { try { _sub.onGiveDamage.Remove(OnGiveDamage); } catch { } }
                    p.onGiveDamage.Add(0, OnGiveDamage);
                    _sub = p;
                    _name = null;
                }
                Resolve(p);
                // Because Resolve ran just above, the bonus reflects the weapon held at the moment
                // of the hit.
                if (_bonus <= 0f) return false;          // 当前不是对应武器
                var tcharMul = target == null ? null : target.character;
                if (tcharMul == null) return false;
                var st = tcharMul.status;
                if (st == null) return false;
                // The bonus depends only on the Burn status being active at hit time, not on how
                // much burn time is left.
                bool dActive = st.IsApplying(CharacterStatus.Kind.Burn);
                bool d = GearMod.Diag != null && GearMod.Diag.Value;
                if (!dActive)
                {
                    // 未燃烧目标: 不叠
                    if (d && _logLeft > 0 && Time.unscaledTime >= _logNext)
                    {
                        _logNext = Time.unscaledTime + 0.5f;
                        if (--_logLeft == 0) D.Line("[SAGE+] 诊断配额用尽（3000 条），后续静默");
                        D.Line("[SAGE+][SKIP] " + damage.motionType + " 目标=" + tcharMul.name + " burn=N | 武器=" + _name + " +" + Pct(_bonus) + "（未燃烧，本次不加成）");
                    }
                    return false;
                }
                // Example: a percentMultiplier of 1.0 with a 0.15 bonus becomes 1.15; being
                // multiplicative, it stacks with whatever other handlers wrote to the same field.
                if (!d) { damage.percentMultiplier *= 1f + _bonus; return false; }
                // The before and after values are only read for the diagnostic line; the amount is
                // read again after the change just to show any difference.
                double pBefore = damage.percentMultiplier;
                double aBefore = damage.amount;
                damage.percentMultiplier *= 1f + _bonus;
                double pAfter = damage.percentMultiplier;
                double aAfter = damage.amount;
                if (_logLeft > 0 && Time.unscaledTime >= _logNext)
                {
                    _logNext = Time.unscaledTime + 0.05f;
                    if (--_logLeft == 0) D.Line("[SAGE+] 诊断配额用尽（3000 条），后续静默");
                    string burnDur = "-";
                    // Any failure while reading the burn timers leaves "-" in place, so the log
                    // line is still written.
                    try { burnDur = st.burn.remainTime.ToString("0.##") + "/" + st.burn.duration.ToString("0.##"); } catch { }
                    D.Line("[SAGE+][DMG] " + damage.motionType + " 目标=" + tcharMul.name + " burn=Y " + burnDur
                        + " | 武器=" + _name + " +" + Pct(_bonus)
                        + " | pct " + pBefore.ToString("0.####") + "→" + pAfter.ToString("0.####")
                        + " | 伤害 " + aBefore.ToString("0.#") + "→" + aAfter.ToString("0.#")
                        + (damage.critical ? " (暴击)" : ""));
                }
                return false;
            }
            catch (Exception e)
            {
                if (_warned++ < 3) D.Warn("[SAGE+] OnGiveDamage 异常：" + e.Message);
                return false;
            }
        }

        private static string Pct(float b) { return (b * 100f).ToString("0.#") + "%"; }
    }
}
