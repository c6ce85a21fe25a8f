/*
 * When one of the gambler's four skill actions starts, rolls a 20% chance and on success runs a
 * joker-card FireProjectile taken from the acting character. Two postfixes feed the same core,
 * TryFireFromAction: one on Action.DoAction(Motion) that keeps only skill-type actions, and an
 * optional one on Motion.StartBehaviour(float) that reaches the action through the motion. The
 * core remembers by action instance ID whether the action's GameObject name is a gambler skill. It
 * blocks a second roll for the same action within 0.12 seconds and then calls FireJoker. FireJoker
 * reuses a cached launcher while the owner stays the same; otherwise it rescans at most once a
 * second through TryFindFire, which prefers a match by hierarchy path and falls back to the
 * projectile's name prefix.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Characters;
using Characters.Actions;
using Characters.Operations;
using Characters.Operations.Attack;
using Characters.Projectiles;
using Action = Characters.Actions.Action;

namespace ZalmeZo
{
    // ==================================================================
    // 赌徒（Gambler）技能释放时 20% 概率额外打出 1 张鬼牌 (Joker)。
    //
    // 挂 Action::DoAction(Motion) postfix，备用挂 Motion::StartBehaviour postfix；
    // 两者共用 _lastActionId/_lastFireTime 去重，一次释放至多掷一次。
    //
    // 鬼牌发射器从动作所属角色身上实时扫描 Attack.FireProjectile：
    //   1) 路径识别：ComboAttack*/.../To Random/[1]/Operation 下的发射器；
    //   2) 回退识别投出物名字前缀 "Gambler_BasicAttack_Card_Joker"；
    //   3) 找到后缓存句柄，归属角色变更时重扫（限流 1 秒）。
    // ==================================================================
    internal static class Patch_Gambler_SkillJoker
    {
        /// <summary>
        /// IsJoker uses this as an ordinal, case-sensitive name prefix.
        /// </summary>
        private const string JokerCard = "Gambler_BasicAttack_Card_Joker";

        // ---- Action 身份判定缓存：instanceID -> 是否赌徒技能（1/0）。
        private const int MemoCap = 4096;
        /// <summary>
        /// Once MemoCap entries are stored, new actions are no longer remembered but are still
        /// classified on every call.
        /// </summary>
        private static readonly Dictionary<int, byte> _isGamblerSkill = new Dictionary<int, byte>(64);
        // 赌徒 4 个"技能"动作名（通用名 + 括号编号变体）。
        private static readonly string[] SkillNames = new string[]
        {
            "BlackJack",
            "DartRain",
            "RussianRoulette",
            "DestinyRoulette",
        };

        // ---- 鬼牌发射器
        private static FieldInfo _fFireProj;             // FireProjectile._projectile
        /// <summary>
        /// This is optional. When present, it decides whether the launcher must be initialized
        /// before running; when absent, that step is skipped.
        /// </summary>
        private static FieldInfo _fFireTransform;        // TargetedCharacterOperation._fireTransform
        private static FireProjectile _jokerFire;        // null = 未找到
        /// <summary>
        /// The cached launcher is valid only for this character; a different owner forces a rescan.
        /// </summary>
        private static Character _jokerFireOwner;        // 缓存归属角色，用于变更时重扫

        internal const float Chance = 0.20f;             // 技能 20% 概率丢鬼牌
        /// <summary>
        /// This is the unscaled time before which FireJoker will not rescan.
        /// </summary>
        private static float _nextScan;

        private static int _spawned;
        /// <summary>
        /// Hit and miss counters are capped at LogLimit, so each kind of message prints at most 8
        /// times.
        /// </summary>
        private static int _missed;
        private const int LogLimit = 8;

        // ---- 两个入口共用的去重状态
        private static int _lastActionId;
        /// <summary>
        /// This is set before the roll, so a missed roll still blocks a repeat roll for the same
        /// action.
        /// </summary>
        private static float _lastFireTime;

        // ==============================================================
        // 安装：Harmony 显式句柄 + 反射（FireProjectile::_projectile
        // 私有字段句柄在 Install 一次取出）。
        // ==============================================================
        internal static void Install(Harmony h)
        {
            // ---- Action 层挂点：DoAction(Motion) postfix。
            try
            {
                var tAction = typeof(Action);
                var tgtDo = AccessTools.Method(tAction, "DoAction", new Type[] { typeof(Motion) });
                // The postfix takes only the Action instance; Harmony does not need the Motion
                // argument.
                var mDo = AccessTools.Method(typeof(Patch_Gambler_SkillJoker),
                                             nameof(DoActionPostfix), new Type[] { tAction });
                if (tgtDo == null || mDo == null)
                {
                    D.Err("[JOKER2] 找不到 Action::DoAction(Motion) —— 技能鬼牌未安装");
                }
                else
                {
                    var tFire = typeof(FireProjectile);
                    _fFireProj = AccessTools.Field(tFire, "_projectile");
                    // Unlike _projectile, a missing _fireTransform does not stop installation.
                    _fFireTransform = AccessTools.Field(tFire, "_fireTransform");
                    if (_fFireProj == null)
                    {
                        D.Err("[JOKER2] FireProjectile._projectile 缺失 —— 技能鬼牌未安装");
                    }
                    else
                    {
                        // The main hook is patched first. The backup hook has its own try, so a
                        // failure there leaves the main hook in place.
                        h.Patch(tgtDo, postfix: new HarmonyMethod(mDo));

                        // ---- 备用入口：Motion::StartBehaviour postfix。
                        var mSb = AccessTools.Method(typeof(Motion), "StartBehaviour", new Type[] { typeof(float) });
                        var mSbPost = AccessTools.Method(typeof(Patch_Gambler_SkillJoker),
                                                         nameof(MotionStartPostfix), new Type[] { typeof(Motion) });
                        // If either backup method is missing, the backup entry is skipped without
                        // a message.
                        if (mSb != null && mSbPost != null)
                        {
                            try
                            {
                                h.Patch(mSb, postfix: new HarmonyMethod(mSbPost));
                                D.Line("[JOKER2][PATCHED] Motion::StartBehaviour（技能鬼牌备用触发入口）");
                            }
                            catch (Exception eSb)
                            {
                                D.Line("[JOKER2] 备用入口未装上（不影响主入口）: " + eSb.GetType().Name);
                            }
                        }
                        D.Line("[JOKER2][PATCHED] Action::DoAction（赌徒 4 个技能每次释放 "
                             + ((int)(Chance * 100f)) + "% 概率打出 1 张鬼牌，与判定结果无关）");
                    }
                }
            }
            catch (Exception e) { D.Err("[JOKER2] Install 异常: " + e); }
        }

        // ==============================================================
        // DoAction postfix：仅技能类动作进入公共触发核心。
        // ==============================================================
        private static void DoActionPostfix(Action __instance)
        {
            try
            {
                if (__instance == null) return;
                // Only skill-type actions can reach the roll; the name check follows in the core.
                if (__instance.type != Action.Type.Skill) return;

                TryFireFromAction(__instance, __instance.owner);
            }
            catch (Exception e) { if (D.Once("joker2_pre_err")) D.Err("[JOKER2] 异常: " + e); }
        }

        /// <summary>
        /// 备用触发入口：Motion.StartBehaviour，经 _motion.action 取到动作实例。
        /// 与 DoActionPostfix 共用 _lastActionId/_lastFireTime 去重，一次
        /// 释放至多掷一次。
        /// </summary>
        private static void MotionStartPostfix(Motion __instance)
        {
            try
            {
                if (__instance == null) return;
                // This entry has no owner parameter, so the owner is read from the action and
                // checked here.
                var act = __instance.action;
                if (act == null) return;
                if (act.type != Action.Type.Skill) return;
                var owner = act.owner;
                if (owner == null) return;
                TryFireFromAction(act, owner);
            }
            catch (Exception e) { if (D.Once("joker2_motion_err")) D.Err("[JOKER2] Motion 入口异常: " + e); }
        }

        // ------------------------------------------------------------------
        // 公共触发核心：动作判定 -> 时间去重 -> 20% -> 找发射器 -> Run。
        //   动作判定按 instanceID 记忆。
        // ------------------------------------------------------------------
        private static void TryFireFromAction(Action act, Character owner)
        {
            string name;
            // If reading the name throws, the action is dropped before it is classified or
            // remembered.
            try { name = act.gameObject.name; } catch { return; }

            int actId = act.GetInstanceID();
            byte memo;
            // A remembered 1 falls through to the owner and timing checks without re-reading the
            // name list.
            if (_isGamblerSkill.TryGetValue(actId, out memo))
            {
                if (memo == 0) return; // 已知非目标技能
            }
            else
            {
                bool tgt = IsGamblerSkill(name);
                if (_isGamblerSkill.Count < MemoCap)
                    _isGamblerSkill[actId] = tgt ? (byte)1 : (byte)0;
                if (!tgt) return; // 非赌徒技能
            }

            // The owner check comes after classification, so the result is remembered even for an
            // ownerless call.
            if (owner == null) return;

            // 同一次释放只判定一次：0.12 秒防止同一动作被复跑时重复掷点
            if (actId == _lastActionId && Time.unscaledTime - _lastFireTime < 0.12f)
                return;
            _lastActionId = actId;
            _lastFireTime = Time.unscaledTime;

            // ---- 概率：每次技能释放独立掷 20% ----
            if (UnityEngine.Random.value >= Chance)
            {
                if (_missed < LogLimit)
                {
                    _missed++;
                    D.Line("[JOKER2] 技能释放，" + ((int)(Chance * 100f)) + "% 未命中 → 不出鬼牌（第 " + _missed + " 次）");
                }
                return;
            }

            // 命中：打出鬼牌。
            FireJoker(owner);
        }

        // 赌徒自身 4 个技能（动作名；括号是编号变体）
        private static bool IsGamblerSkill(string n)
        {
            if (string.IsNullOrEmpty(n)) return false;
            for (int i = 0; i < SkillNames.Length; i++)
            {
                string s = SkillNames[i];
                // "BlackJack" and "BlackJack(1)" match. "BlackJackX", "BlackJack (1)" with a
                // space, and "blackjack" do not, because the character after the prefix must be
                // '(' and the comparison is case-sensitive.
                if (n.Length >= s.Length && string.CompareOrdinal(n, 0, s, 0, s.Length) == 0
                    && (n.Length == s.Length || n[s.Length] == '('))
                    return true;
            }
            return false;
        }

        private static void FireJoker(Character owner)
        {
            // A scan is needed when nothing is cached or when a different character is casting.
            if (_jokerFire == null || _jokerFireOwner != owner)
            {
                // 重扫限流 1 秒（无论成败）
                if (Time.unscaledTime < _nextScan) return;
                // The timer moves forward before scanning, so a failed scan also blocks retries
                // for a second. Successful rolls in that window fire nothing.
                _nextScan = Time.unscaledTime + 1f;
                if (!TryFindFire(owner)) return;
            }
            if (_jokerFire == null) return;

            // _fireTransform 未初始化时先 Initialize
            if (_fFireTransform != null)
            {
                // Any exception here is ignored and Run is still attempted.
                try { if (_fFireTransform.GetValue(_jokerFire) == null) _jokerFire.Initialize(); }
                catch { }
            }

            _jokerFire.Run(owner);
            if (_spawned < LogLimit)
            {
                _spawned++;
                D.Line("[JOKER2] 技能释放，" + ((int)(Chance * 100f)) + "% 命中 → 打出 1 张鬼牌（第 " + _spawned + " 次）");
            }
        }

        private static bool TryFindFire(Character owner)
        {
            FireProjectile[] arr = null;
            // Passing true includes inactive children, so launchers on disabled combo objects are
            // found.
            try { arr = owner.GetComponentsInChildren<FireProjectile>(true); }
            catch (Exception e) { if (D.Once("joker2_scan_err")) D.Err("[JOKER2] 扫 FireProjectile 异常: " + e); }
            if (arr == null) return false;

            // 主路径：按发射器所在路径识别。
            for (int i = 0; i < arr.Length; i++)
            {
                var fp = arr[i];
                if (fp == null) continue;
                // The path rule takes precedence; the name rule below runs only if no path
                // candidate has a projectile.
                if (IsComboJokerSlot(fp.transform))
                {
                    if (ProjectileOf(fp) == null)
                    {
                        if (D.Once("joker2_nullproj"))
                            D.Warn("[JOKER2] 鬼牌发射器路径命中但 _projectile 为 null："
                                   + PathOf(fp.transform));
                        // Skipping without caching lets a later launcher at the same path be
                        // chosen. If none qualifies, the name pass still runs.
                        continue; // 不缓存，让下一个同路径候选有机会
                    }
                    _jokerFire = fp;
                    _jokerFireOwner = owner;
                    D.Line("[JOKER2] 鬼牌发射器取自（路径）" + PathOf(fp.transform));
                    return true;
                }
            }

            // 回退路径：投出物名字前缀 "Gambler_BasicAttack_Card_Joker"
            for (int i = 0; i < arr.Length; i++)
            {
                var fp = arr[i];
                if (fp == null) continue;
                // A failed reflection read yields null, which IsJoker rejects.
                if (IsJoker(ProjectileOf(fp)))
                {
                    _jokerFire = fp;
                    _jokerFireOwner = owner;
                    D.Line("[JOKER2] 鬼牌发射器取自（名字）" + PathOf(fp.transform));
                    return true;
                }
            }

            // The warning prints once, but the method still returns false on every failed scan.
            if (D.Once("joker2_nofire"))
                D.Warn("[JOKER2] 找不到鬼牌发射器（普攻第三段 To Random/[1] 未命中）—— 本次技能不出鬼牌");
            return false;
        }

        // 鬼牌发射器槽位：ComboAttack* 之下的 To Random/[1]/Operation/FireProjectile。
        private static bool IsComboJokerSlot(Transform tr)
        {
            if (tr == null) return false;
            // This checks the exact chain Operation, then [1], then To Random above the launcher.
            // For example, ComboAttack3/To Random/[1]/Operation/FireProjectile matches.
            Transform a = tr.parent; // Operation
            if (a == null || a.name != "Operation") return false;
            a = a.parent; // [1]
            if (a == null || a.name != "[1]") return false;
            a = a.parent; // To Random
            if (a == null || a.name != "To Random") return false;
            // The search starts at To Random itself and climbs to the root, so a ComboAttack
            // ancestor at any height matches.
            for (Transform t = a; t != null; t = t.parent)
            {
                if (t.name != null && t.name.StartsWith("ComboAttack", StringComparison.Ordinal)) return true;
            }
            return false;
        }

        private static Projectile ProjectileOf(FireProjectile fp)
        {
            // A read failure or a non-Projectile value both return null.
            try { return _fFireProj.GetValue(fp) as Projectile; }
            catch { return null; }
        }

        // 鬼牌投出物：名字以 "Gambler_BasicAttack_Card_Joker" 开头。
        private static bool IsJoker(Projectile p)
        {
            if (p == null) return false;
            string n;
            // Reading the name may throw for a destroyed object; that counts as not a joker.
            try { n = p.name; } catch { return false; }
            return !string.IsNullOrEmpty(n) && n.StartsWith(JokerCard, StringComparison.Ordinal);
        }

        private static string PathOf(Transform tr)
        {
            string s = "";
            // The guard stops after 10 levels, so deeper hierarchies show only the nearest ten
            // names, with the root side cut off.
            for (int guard = 0; tr != null && guard < 10; tr = tr.parent, guard++)
                s = tr.name + (s.Length == 0 ? "" : "/") + s;
            return s;
        }
    }
}
