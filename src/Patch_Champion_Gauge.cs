/*
 * Doubles positive gains on the champion weapon's gauge and forces the rage passive's cooldown to
 * zero whenever its buff is absent. It empties the gauge on the call where the buff is first seen
 * gone, and adds 50 to the gauge when the player switches to the champion weapon. Install applies
 * three Harmony patches, and a missing target skips only that patch. Tick must run regularly,
 * because it refreshes the cached gauge that AddPrefix compares against and drops a pending rage
 * owner when the gauge changes. UpdateTimePostfix records a passive while its buff is attached,
 * and its next call without the buff clears the gauge through ClearGauge.
 */
using System;
using System.Reflection;
using Characters;
using Characters.Abilities;
using Characters.Abilities.Customs;
using Characters.Gear.Weapons;
using Characters.Gear.Weapons.Gauges;
using HarmonyLib;
using UnityEngine;

namespace ZalmeZo
{
    // 冠军：
    // 1) 气力获取 ×2 —— ValueGauge::Add 只放大正增量（消耗 / 封顶清零不动）；
    // 2) 暴走冷却取消 —— FighterPassive::UpdateTime 后缀在 buff 不在时把 remainTime 钉到 0（暴走期间不动 remainTime），
    //    且暴走结束的那一帧清空气力条；
    // 3) 武器替换进冠军 +50 气力（WeaponInventory::ChangeWeapon 后缀）。
    internal static class Patch_Champion_Gauge
    {
        internal const float GainMultiplier = 2f;   // 获取倍率（气力 +100%）
        internal const float SwapRestore = 50f;     // 武器替换进冠军：气力 +50（叠加）

        /// <summary>
        /// Set only by Tick; it is null when there is no player or the held weapon is not the
        /// champion, and then AddPrefix changes nothing.
        /// </summary>
        private static ValueGauge _gauge;       // 当前持有的冠军气力条
        /// <summary>
        /// Player already named in the takeover log line, so that line prints once per player
        /// rather than every frame.
        /// </summary>
        private static Character _loggedOwner;
        private static FighterPassive _rageOwner; // 当帧 buff 仍在的暴走 FP（UpdateTime 后缀：buff 不在时 → remainTime = 0 + 清气力）
        private static FieldInfo _fiGauge;        // FighterPassive._gauge（Gauge 类型，ValueGauge 实例）
        /// <summary>
        /// Counts gauge-clear log lines; only the first ten are printed.
        /// </summary>
        private static int _clearLog;

        internal static void Install(Harmony h)
        {
            try
            {
                Type gtype = typeof(ValueGauge);
                MethodInfo target = AccessTools.Method(gtype, "Add", new[] { typeof(float) });
                // The prefix takes Add's float argument by reference so it can rescale the amount
                // before the original Add runs.
                MethodInfo pre = AccessTools.Method(typeof(Patch_Champion_Gauge), nameof(AddPrefix), new[] { gtype, typeof(float).MakeByRefType() });
                if (target == null || pre == null) { D.Err("[CHAMP] 找不到 ValueGauge::Add —— 气力获取 ×2 未安装"); }
                else { h.Patch(target, prefix: new HarmonyMethod(pre)); D.Line("[CHAMP][PATCHED] ValueGauge::Add（冠军气力获取 ×" + GainMultiplier.ToString("0.##") + "，只放大正增量）"); }

                // Resolved apart from the UpdateTime patch; if it is null, ClearGauge falls back
                // to the gauge cached by Tick.
                _fiGauge = AccessTools.Field(typeof(FighterPassive), "_gauge");
                if (_fiGauge == null) D.Err("[CHAMP] 找不到 FighterPassive._gauge —— 暴走结束清空气力会失效");
                MethodInfo t2 = AccessTools.Method(typeof(FighterPassive), "UpdateTime", new[] { typeof(float) });
                MethodInfo p2 = AccessTools.Method(typeof(Patch_Champion_Gauge), nameof(UpdateTimePostfix), new[] { typeof(FighterPassive) });
                if (t2 == null || p2 == null) { D.Err("[CHAMP] 找不到 FighterPassive::UpdateTime —— 暴走冷却取消未安装"); }
                else { h.Patch(t2, postfix: new HarmonyMethod(p2)); D.Line("[CHAMP][PATCHED] FighterPassive::UpdateTime（暴走冷却取消 + 暴走结束清空气力）"); }

                // ── 武器替换进冠军 → +50 气力 ───────────────────────
                MethodInfo t3 = AccessTools.Method(typeof(Characters.Player.WeaponInventory), "ChangeWeapon", new[] { typeof(int) });
                MethodInfo p3 = AccessTools.Method(typeof(Patch_Champion_Gauge), nameof(ChangeWeaponPostfix), new[] { typeof(Characters.Player.WeaponInventory), typeof(int) });
                // Returning here skips only this last patch, because the two above are already
                // applied.
                if (t3 == null || p3 == null) { D.Err("[CHAMP] 找不到 WeaponInventory::ChangeWeapon —— 替换回气未安装"); return; }
                h.Patch(t3, postfix: new HarmonyMethod(p3));
                D.Line("[CHAMP][PATCHED] WeaponInventory::ChangeWeapon（替换进冠军 +" + SwapRestore.ToString() + " 气力）");
            }
            catch (Exception e) { D.Err("[CHAMP] 安装失败: " + e); }
        }

        /// <summary>
        /// Because __0 is passed by ref, the original Add receives the scaled amount: a gain of 7
        /// becomes 14, while a cost of -20 passes through unchanged.
        /// </summary>
        private static void AddPrefix(ValueGauge __instance, ref float __0)
        {
            if (__0 <= 0f) return; // 消耗 / 封顶清零（负数）不动
            ValueGauge g = _gauge;
            // Every ValueGauge goes through this prefix, so reference identity with the cached
            // champion gauge is what limits the effect to one gauge.
            if (g == null || !ReferenceEquals(g, __instance)) return; // 只改冠军的气力条
            __0 *= GainMultiplier;
        }

        // FighterPassive::UpdateTime 后缀：
        //   buff 仍在 → 记下暴走归属，不写 remainTime；
        //   buff 不在 → remainTime = 0（冷却下一帧变 ready）+ 暴走结束那一帧清空气力。
        private static void UpdateTimePostfix(FighterPassive __instance)
        {
            try
            {
                if (__instance == null) return;
                // While the buff is attached, remainTime is left alone so the rage keeps its
                // normal duration.
                if (__instance.buffAttached)
                {
                    if (!ReferenceEquals(_rageOwner, __instance)) _rageOwner = __instance; // 暴走确认
                    return; // 不写 remainTime（buff 若自行结束，下一轮会落到下面的清空分支）
                }
                // buff 不在：1) remainTime 锁到 0；2) 清气力。
                // remainTime 已 ≤ 0 时不写。
                if (__instance.remainTime > 0f) __instance.remainTime = 0f;
                // Clears only for a passive that was seen with the buff on an earlier call, so an
                // idle passive never wipes the gauge; nulling the owner first makes the wipe
                // happen once per rage.
                if (ReferenceEquals(_rageOwner, __instance))
                {
                    _rageOwner = null;
                    ClearGauge(__instance); // 仅暴走真结束这一边清空
                }
            }
            catch { }
        }

        private static void ClearGauge(FighterPassive fp)
        {
            try
            {
                FieldInfo fi = _fiGauge;
                ValueGauge g = null;
                // Prefers the passive's own _gauge field and falls back to the gauge cached by
                // Tick when the field is missing or holds another gauge type.
                if (fi != null) g = fi.GetValue(fp) as ValueGauge;
                if (g == null) g = _gauge;
                if (g == null) return;
                float cur = g.currentValue;
                // An already empty gauge is skipped, which avoids a redundant Set and a log line.
                if (cur <= 0f) return;
                g.Set(0f);
                if (_clearLog++ < 10) D.Line("[CHAMP] 暴走结束 → 气力清零（" + cur.ToString("0") + " → 0）");
            }
            catch (Exception e) { if (D.Once("champ_clear_err")) D.Err("[CHAMP] 清空气力异常：" + e.Message); }
        }

        // ── 武器替换进冠军 → +50 气力 ────────────────────────────
        // WeaponInventory::ChangeWeapon 后缀：切到冠军时在当前气力上直接叠加 50。
        private static void ChangeWeaponPostfix(Characters.Player.WeaponInventory __instance, int index)
        {
            try
            {
                // This runs after the change, so current is already the newly selected weapon; the
                // index argument is not read.
                Weapon cur = __instance != null ? __instance.current : null;
                if (!IsChampion(cur)) return;
                ValueGauge g = cur.gauge as ValueGauge;
                if (g == null) return;
                float before = g.currentValue;
                // Adds to the present value instead of replacing it, e.g. 30 becomes 80.
                g.Set(before + SwapRestore);
                if (D.Once("champ_swap_gauge")) D.Line("[CHAMP] 替换进冠军：气力 " + before.ToString("0") + " → " + g.currentValue.ToString("0") + " / " + g.maxValue.ToString("0"));
            }
            catch (Exception e) { if (D.Once("champ_swap_err")) D.Err("[CHAMP] 替换回气异常：" + e.Message); }
        }

        internal static void Tick()
        {
            try
            {
                Character p = Dominator.LastPlayer;
                if (p == null || p.playerComponents == null) { _gauge = null; _loggedOwner = null; return; }
                Weapon w = Dominator.CurrentWeapon(p);
                ValueGauge g = null;
                if (IsChampion(w)) g = w.gauge as ValueGauge;
                // A different gauge reference means another weapon or instance; a pending rage
                // owner is then dropped, so the next buffed UpdateTime must claim it again before
                // any clear can happen.
                bool changed = !ReferenceEquals(g, _gauge);
                if (changed) _gauge = g;
                if (_rageOwner != null && (g == null || changed)) _rageOwner = null; // 控制器 / 武器变了 → 暴走归属失效（下一次 UpdateTime 重新认领）
                if (g != null && !ReferenceEquals(p, _loggedOwner))
                {
                    _loggedOwner = p;
                    D.Line("[CHAMP] 已接管冠军气力条：获取 ×" + GainMultiplier.ToString("0.##") + "，上限 " + g.maxValue.ToString("0") + "（" + p.name + "）");
                }
            }
            catch (Exception e) { if (D.Once("champ_tick_err")) D.Err("[CHAMP] Tick 异常：" + e.Message); }
        }

        private static bool IsChampion(Weapon w)
        {
            if (w == null || w.gameObject == null) return false;
            // Checks children, including inactive ones, for a FighterPassiveAttacher first; if
            // that throws or finds none, the name test strips a "(Clone)" suffix, so
            // "Fighter(Clone)" matches but "Fighter_2" does not.
            try { if (w.GetComponentInChildren<FighterPassiveAttacher>(true) != null) return true; } catch { }
            string n = w.gameObject.name;
            if (string.IsNullOrEmpty(n)) return false;
            int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
            if (i >= 0) n = n.Substring(0, i).Trim();
            return n == "Fighter";
        }
    }
}
