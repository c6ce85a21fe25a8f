/*
 * Rewrites the tuning of any upgrade whose name contains ContractOfDeath just before
 * UpgradeObject.Attach runs, so the attached upgrade carries a 1.7 damage multiplier, a 2-second
 * DamageMission window and a 5-point health loss. Install resolves the private members once by
 * reflection into static handles. It patches Attach with Prefix only when every required handle
 * was found, and Prefix then uses those handles without checking them again. A separate, optional
 * postfix on LoseHealth.Run counts each run that happens while the player holds the contract and
 * reports a throttled line. All state is static and shared by every attach and every run.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Characters;
using Characters.Abilities;
using Characters.Gear.Upgrades;
using Characters.Operations;
using Characters.Operations.Health;
using Characters.Player;
using HarmonyLib;
using Level;
using Services;
using Singletons;
using UnityEngine;

namespace ZalmeZo
{
    /// <summary>
    /// 改造·死亡契约（ContractOfDeath）：
    ///   1. 增幅：ModifyDamage._damagePercent → 1.7
    ///   2. 判定：DamageMission._duration → 2
    ///   3. 惩罚：LoseHealth._amount → 5
    /// 安装方式：Prefix 加在 UpgradeObject::Attach 上，每次 Attach 前都把三个值设回目标值。
    /// </summary>
    internal static class UpgradeContractOfDeathMod
    {
        /// <summary>
        /// Target values that Prefix writes. The paired text constants give the same numbers in
        /// readable form, where the 1.7 multiplier is a 70% increase.
        /// </summary>
        internal const float DamageMultiplier = 1.7f;
        internal const float MissionDuration = 2f;
        internal const float PenaltyHealth = 5f;
        internal const string DamagePercentText = "70%";
        internal const string MissionDurationText = "2 秒";
        internal const string PenaltyHealthText = "5";

        /// <summary>
        /// These handles are filled by Install. Prefix dereferences the first three and _mAmountSet
        /// directly, which holds up because Install never patches while any of them is null.
        /// </summary>
        private static FieldInfo _fDamagePercent;
        private static FieldInfo _fDuration;
        private static FieldInfo _fAmount;
        /// <summary>
        /// Optional: without it Prefix still writes the amount, but it reports the old value as -1.
        /// </summary>
        private static FieldInfo _fCustomFloatValue;
        private static MethodInfo _mAmountSet;
        /// <summary>
        /// _logged limits the summary line to the first matching attach, _penaltyCount accumulates
        /// over the whole session, and _err caps Prefix exception reports at three.
        /// </summary>
        private static bool _logged;
        private static int _penaltyCount;
        private static int _err;

        internal static void Install(Harmony h)
        {
            try
            {
                _fDamagePercent = typeof(ModifyDamage).GetField("_damagePercent", BindingFlags.Instance | BindingFlags.NonPublic);
                // The lookup is made on the Ability base type, so this one FieldInfo also serves
                // the DamageMission instances that Prefix finds.
                _fDuration = typeof(Ability).GetField("_duration", BindingFlags.Instance | BindingFlags.NonPublic);
                _fAmount = typeof(LoseHealth).GetField("_amount", BindingFlags.Instance | BindingFlags.NonPublic);
                // Set(float) and _value are looked up on whatever type _amount is declared as, not
                // on a fixed class.
                _mAmountSet = _fAmount != null ? _fAmount.FieldType.GetMethod("Set", new[] { typeof(float) }) : null;
                _fCustomFloatValue = _fAmount != null ? _fAmount.FieldType.GetField("_value", BindingFlags.Instance | BindingFlags.NonPublic) : null;

                var mAttach = AccessTools.Method(typeof(UpgradeObject), "Attach", new[] { typeof(Character) });
                var pre = typeof(UpgradeContractOfDeathMod).GetMethod("Prefix", BindingFlags.Static | BindingFlags.NonPublic);
                // _fCustomFloatValue is not required here. Every other handle is, and a single
                // miss leaves Attach unpatched.
                if (mAttach == null || pre == null || _fDamagePercent == null || _fDuration == null || _fAmount == null || _mAmountSet == null)
                {
                    D.Err("[CONTRACT] 缺件 —— 死亡契约改造未安装（m=" + (mAttach != null) + ", pre=" + (pre != null)
                        + ", dmg=" + (_fDamagePercent != null) + ", dur=" + (_fDuration != null)
                        + ", amt=" + (_fAmount != null) + ", set=" + (_mAmountSet != null) + "）");
                    return;
                }
                // The prefix runs before every UpgradeObject.Attach for all upgrades, so the name
                // filter inside Prefix decides which upgrades are touched.
                h.Patch(mAttach, prefix: new HarmonyMethod(pre));

                // ---- 诊断补丁：LoseHealth::Run 之后记一行 ----
                var mRun = AccessTools.Method(typeof(LoseHealth), "Run", new[] { typeof(Character) });
                // This diagnostic patch is independent: if it cannot be found, the failure is only
                // reported and the Attach patch stays in place.
                var postRun = typeof(UpgradeContractOfDeathMod).GetMethod("RunPostfix", BindingFlags.Static | BindingFlags.NonPublic);
                if (mRun != null && postRun != null)
                    h.Patch(mRun, postfix: new HarmonyMethod(postRun));
                else
                    D.Err("[CONTRACT] LoseHealth::Run 诊断补丁未安装（run=" + (mRun != null) + ", post=" + (postRun != null) + "）");
                D.Line("[PATCHED] UpgradeObject::Attach —— 死亡契约：普攻增伤 +70% / 判定 2 秒 / 惩罚扣 5");
            }
            catch (Exception e) { D.Err("[CONTRACT] 安装失败：" + e); }
        }

        // 每次 LoseHealth.Run 之后看一眼：本次是不是死亡契约的惩罚（只数、不扰民）
        private static void RunPostfix(LoseHealth __instance, Character owner)
        {
            try
            {
                if (__instance == null || owner == null || owner.health == null) return;
                // A null anywhere along playerComponents → inventory → upgrade leaves inv null,
                // which ends as "not holding the contract".
                var inv = owner.playerComponents != null && owner.playerComponents.inventory != null
                    ? owner.playerComponents.inventory.upgrade : null;
                bool contract = false;
                if (inv != null)
                {
                    List<UpgradeObject> ups = inv.upgrades;
                    for (int i = 0; i < ups.Count; i++)
                    {
                        UpgradeObject u = ups[i];
                        if (u == null || u.name == null) continue;
                        // This is a prefix test, while Prefix accepts the name anywhere, so the
                        // two can disagree on names where ContractOfDeath is not at the start.
                        if (u.name.StartsWith("ContractOfDeath", StringComparison.Ordinal)) { contract = true; break; }
                    }
                }
                if (!contract) return;
                // n is the zero-based count before this run. A line is emitted for n 0–9 and then
                // at n = 50, 100, …, which shows as the 51st, 101st penalty, and so on.
                int n = _penaltyCount++;
                if (n < 10 || n % 50 == 0)
                    D.Line("[CONTRACT] 惩罚触发（" + (n + 1) + " 次）：扣 " + PenaltyHealth + " 点生命，剩余 "
                        + owner.health.currentHealth.ToString("0.#") + " / " + owner.health.maximumHealth.ToString("0.#"));
            }
            catch { /* 诊断补丁绝不动主逻辑 */ }
        }

        /// <summary>Attach 前把死亡契约要害字段拉到目标值（只动这三个值）。</summary>
        private static void Prefix(UpgradeObject __instance)
        {
            try
            {
                if (__instance == null) return;
                string name = __instance.name;
                // Ordinal, case-sensitive substring match. Every other upgrade returns immediately
                // and is left unchanged.
                if (string.IsNullOrEmpty(name) || name.IndexOf("ContractOfDeath", StringComparison.Ordinal) < 0) return;

                bool changed = false;
                int nDmg = 0, nDur = 0, nLose = 0;
                string dmgLog = "未找到", durLog = "未找到", loseLog = "未找到", otherLog = "";
                // 每件改造里每个 ModifyDamage 组件的 _damagePercent 字段
                ModifyDamageComponent[] comps = __instance.GetComponentsInChildren<ModifyDamageComponent>(true);
                for (int i = 0; i < comps.Length; i++)
                {
                    if (comps[i] == null) continue;
                    ModifyDamage ab = comps[i].baseAbility;
                    if (ab == null) continue;
                    // GetComponentsInChildren(true) also returns inactive children. A 0.0001
                    // tolerance avoids rewriting a value that is already 1.7. nDmg counts every
                    // ability, but dmgLog keeps only the last one's result.
                    float was = Convert.ToSingle(_fDamagePercent.GetValue(ab));
                    nDmg++;
                    if (Math.Abs(was - DamageMultiplier) > 0.0001f)
                    {
                        _fDamagePercent.SetValue(ab, DamageMultiplier);
                        changed = true;
                        dmgLog = was.ToString("0.##") + " → " + DamageMultiplier.ToString("0.##");
                    }
                    else dmgLog = "已是 " + was.ToString("0.##");
                }
                // 每件里每个 AbilityComponent 的 _duration：区分 DamageMission 和别的
                AbilityComponent[] ahs = __instance.GetComponentsInChildren<AbilityComponent>(true);
                for (int i = 0; i < ahs.Length; i++)
                {
                    if (ahs[i] == null) continue;
                    IAbility ab = ahs[i].ability;
                    if (ab == null) continue;
                    string tname = ab.GetType().Name;
                    // Only abilities whose runtime type name is exactly DamageMission get the
                    // 2-second duration. Each other type name is recorded once in otherLog.
                    if (!string.Equals(tname, "DamageMission", StringComparison.Ordinal))
                    {
                        // Appending stops once the text reaches 140 characters, so the final
                        // length can run slightly past that.
                        if (otherLog.Length < 140 && otherLog.IndexOf(tname, StringComparison.Ordinal) < 0) otherLog += tname + " ";
                        continue;
                    }
                    float was = Convert.ToSingle(_fDuration.GetValue(ab));
                    nDur++;
                    if (Math.Abs(was - MissionDuration) > 0.0001f)
                    {
                        _fDuration.SetValue(ab, MissionDuration);
                        changed = true;
                        durLog = was.ToString("0.##") + " → " + MissionDuration.ToString("0.##");
                    }
                    else durLog = "已是 " + was.ToString("0.##");
                }
                // 每件里每个 LoseHealth 的 _amount
                LoseHealth[] lhs = __instance.GetComponentsInChildren<LoseHealth>(true);
                for (int i = 0; i < lhs.Length; i++)
                {
                    if (lhs[i] == null) continue;
                    object amount = _fAmount.GetValue(lhs[i]);
                    if (amount == null) continue;
                    nLose++;
                    // The old value is read only for the report. Unlike the other two loops, Set
                    // is always called and changed is always marked, even if the amount was
                    // already 5.
                    float was = _fCustomFloatValue != null ? Convert.ToSingle(_fCustomFloatValue.GetValue(amount)) : -1f;
                    _mAmountSet.Invoke(amount, new object[] { PenaltyHealth });
                    changed = true;
                    loseLog = was.ToString("0.##") + " → " + PenaltyHealth.ToString("0.##");
                }

                // Only the first ContractOfDeath attach produces the summary. Later attaches still
                // rewrite the fields, without output.
                if (!_logged)
                {
                    _logged = true;
                    D.Line("[CONTRACT] 死亡契约改造：" + (changed ? "已写入" : "无字段被改")
                        + "｜ModifyDamage " + nDmg + " 个（" + dmgLog + "）"
                        + "｜DamageMission " + nDur + " 个（" + durLog + "）"
                        + "｜LoseHealth " + nLose + " 个（" + loseLog + "）"
                        + (otherLog.Length > 0 ? "｜其它能力：" + otherLog : ""));
                }
            }
            catch (Exception ex)
            {
                // Only the first three exceptions are reported. Nothing is rethrown, so Attach
                // proceeds with whatever was written before the failure.
                if (_err++ < 3) D.Err("[CONTRACT] Prefix 异常：" + ex.Message);
            }
        }
    }
}
