/*
 * Replaces the dash-based health cost of the MightGuy ability with a cost paid on map changes.
 * Install patches the iconStacks getter to always report 0 and caches reflected fields and a Stop
 * method. Tick, called repeatedly, finds the player's ability instance, then Tune raises the
 * free-dash count and ability parameters, stops the loop effect, and WatchMap compares the current
 * chapter's Level.Map instance with the last one seen. Each new map within a chapter takes 10% of
 * current health; the first map of a chapter only sets the baseline.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Singletons;
using Services;
using Level;
using Characters;

namespace ZalmeZo
{
    /// <summary>
    /// 限时人生：屏蔽原版「疾驰若干次后扣血」——免费疾驰余量拉满、计数显示为 0、
    /// _freeDashCountDefault/_freeDashCountInBossMap 设极大、_loseHealthAmount 设 0、停掉循环特效；
    /// 代价改为每换一张图扣当前体力的 10%（见 WatchMap）。
    /// </summary>
    internal static class Patch_TimeLimitedLife_MapCost
    {
        /// <summary>
        /// Applied to current, not maximum, health, so each charge gets smaller as health drops.
        /// </summary>
        internal const float MapCostRatio = 0.10f;   // 每换一张图扣当前体力的比例
        /// <summary>
        /// Used both as the free-dash remainder and as the ability's default counts; the iconStacks
        /// postfix hides it from the HUD.
        /// </summary>
        internal const int HugeDash = 999999;      // 免费疾驰余量 / 计数上限

        /// <summary>
        /// Kept as object and compared by reference only to log when a different instance is
        /// captured.
        /// </summary>
        private static object _inst;
        private static Level.Chapter _lastChapter;
        private static Level.Map _lastMap;
        private static string _lastMapName;
        private static FieldInfo _fRemain, _fLoop, _fDefault, _fBossDefault, _fLose;
        private static MethodInfo _mStop;
        private static int _log, _warn;

        internal static void Install(Harmony h)
        {
            try
            {
                var t = typeof(Characters.Abilities.Upgrades.MightGuy.Instance);
                // 1) HUD 计数 iconStacks 恒显示 0
                var mIcon = AccessTools.PropertyGetter(t, "iconStacks");
                var pIcon = AccessTools.Method(typeof(Patch_TimeLimitedLife_MapCost), nameof(StacksPostfix));
                if (mIcon != null && pIcon != null)
                    h.Patch(mIcon, postfix: new HarmonyMethod(pIcon));
                else D.Warn("[TLL] 找不到 iconStacks —— HUD 会显示 999999");

                // 2) 余量字段、循环特效与能力参数
                _fRemain = AccessTools.Field(t, "_remainFreeDash");
                _fLoop = AccessTools.Field(t, "_loopEffect");
                _fDefault = AccessTools.Field(typeof(Characters.Abilities.Upgrades.MightGuy), "_freeDashCountDefault");
                _fBossDefault = AccessTools.Field(typeof(Characters.Abilities.Upgrades.MightGuy), "_freeDashCountInBossMap");
                _fLose = AccessTools.Field(typeof(Characters.Abilities.Upgrades.MightGuy), "_loseHealthAmount");
                // Looked up on the field's declared type; when no parameterless Stop exists, Tune
                // still clears the reference.
                if (_fLoop != null) _mStop = _fLoop.FieldType.GetMethod("Stop", Type.EmptyTypes);
                D.Line("[TLL][PATCHED] 限时人生：原「疾驰 5/10 次后 -2 血」屏蔽（计数→" + HugeDash + "），代价改为每换一张图 -当前体力 10%");
            }
            catch (Exception e) { D.Err("[TLL] Install 异常：" + e.Message); }
        }

        /// <summary>Postfix: 无论内部计数器多少, HUD 永远显示 0 个疾驰计数。</summary>
        private static void StacksPostfix(ref int __result) { __result = 0; }

        /// <summary>
        /// 周期调用：维护实例、把余量拉高、停特效；并通过观察 Level.Map 实例变化
        /// 实现「换图扣当前体力 10%」代价。
        /// </summary>
        internal static void Tick()
        {
            try
            {
                var p = Player();
                // Losing the player clears _inst, so the next instance found is logged as newly
                // captured.
                if (p == null) { _inst = null; return; }

                var m = Inst(p);
                if (m == null)
                {
                    if (_inst != null) { _inst = null; D.Line("[TLL] 限时人生已失效（卸下/换人）"); }
                    return;
                }
                // The cast to object makes this a reference comparison rather than any equality
                // the type defines.
                if ((object)m != _inst) { _inst = m; D.Line("[TLL] 捕获限时人生实例（owner=" + p.name + "）"); }

                // WatchMap is reached only when an ability instance exists, so the map cost
                // applies only while the ability is held.
                Tune(m);
                WatchMap(p);
            }
            catch (Exception e) { if (_warn++ < 3) D.Warn("[TLL] Tick 异常：" + e.Message); }
        }

        private static void Tune(Characters.Abilities.Upgrades.MightGuy.Instance inst)
        {
            try
            {
                int old = -1;
                // (1) 免费疾驰余量拉满
                if (_fRemain != null)
                {
                    object rv = _fRemain.GetValue(inst);
                    // A non-int value counts as 0 and gets overwritten; old stays -1 when the
                    // field is missing, which suppresses the log below.
                    old = rv is int ? (int)rv : 0;
                    if (old < HugeDash) _fRemain.SetValue(inst, HugeDash);
                }
                // (2) _freeDashCountDefault / _freeDashCountInBossMap 设极大，_loseHealthAmount 设 0
                {
                    var ability = inst.ability as Characters.Abilities.Upgrades.MightGuy;
                    if (ability != null)
                    {
                        // These are written on every tick without a check, so any value the game
                        // puts back is replaced again on the next call.
                        if (_fDefault != null) _fDefault.SetValue(ability, HugeDash);
                        if (_fBossDefault != null) _fBossDefault.SetValue(ability, HugeDash);
                        if (_fLose != null) _fLose.SetValue(ability, 0);
                    }
                }

                // (3) 停原版循环特效并清空引用
                if (_fLoop != null)
                {
                    object li = _fLoop.GetValue(inst);
                    if (li != null)
                    {
                        if (_mStop != null) { try { _mStop.Invoke(li, null); } catch { } }
                        // Clearing the reference after stopping means later ticks find null and
                        // neither stop nor log again.
                        _fLoop.SetValue(inst, null);
                        D.Line("[TLL] 已停掉原版红圈特效");
                    }
                }

                // Only logs when the remainder was actually raised, so steady-state ticks stay
                // quiet after six lines.
                if (old >= 0 && old < HugeDash)
                {
                    if (_log++ < 6) D.Line("[TLL] 免费疾驰计数 " + old + " → " + HugeDash + "（原版扣血已屏蔽）");
                }
            }
            catch (Exception e) { if (_warn++ < 3) D.Warn("[TLL] Tune 异常：" + e.Message); }
        }

        /// <summary>
        /// 监测 Level.Map 实例变化：章节首图只建基线不扣血；之后每遇到一张新 Map 实例，
        /// 就用 TakeHealth 扣当前体力的 10%。玩家已死亡或无体力时跳过。
        /// </summary>
        private static void WatchMap(Characters.Character p)
        {
            try
            {
                var lm = LM();
                if (lm == null) return;
                var chapter = lm.currentChapter;
                if (chapter == null) return;

                var m = chapter.map;
                if (m == null) return;

                // A null _lastChapter on the first call also lands here, so the first map ever
                // seen is never charged.
                if (chapter != _lastChapter)
                {
                    _lastChapter = chapter;
                    _lastMap = m;
                    _lastMapName = m.name;
                    // 切章时基线从新 Map 起算（不扣）
                    D.Line("[TLL] 地图基准：" + m.name + "（本章首图，不扣血）");
                    return;
                }

                // Maps are tracked by instance, not name; the name is kept only for the log line.
                if (m == _lastMap) return;
                var from = _lastMapName ?? "?";
                // The baseline moves forward before the death check, so a map entered while dead
                // is not charged later either.
                _lastMap = m;
                _lastMapName = m.name;

                // 死亡/无 HP 组件时跳过扣血
                if (p.health == null || p.health.dead) { D.Line("[TLL] 换图但玩家已死亡，跳过（" + from + " → " + m.name + "）"); return; }
                // Example: 80 current health gives amt 8; dealt is whatever TakeHealth returns,
                // logged beside the before and after values.
                double oldCur = p.health.currentHealth, hp = oldCur;
                if (hp <= 0) return;
                double amt = p.health.currentHealth * MapCostRatio;
                double dealt = p.health.TakeHealth(amt);
                // The floating text sits in its own try, so a failure there does not skip the log
                // line that follows.
                try
                {
                    var svc = Singleton<Service>.Instance;       // 伤害飘字
                    if (svc != null && svc.floatingTextSpawner != null)
                        svc.floatingTextSpawner.SpawnPlayerTakingDamage(amt, (Vector2)p.transform.position);
                }
                catch { }
                D.Line("[TLL] 换图 -当前体力10%（" + amt.ToString("F1") + "）：" + oldCur.ToString("F1") + " → " + p.health.currentHealth.ToString("F1")
                    + "，实扣 " + dealt.ToString("F1")
                    + "，地图=" + from + " → " + m.name);
            }
            catch (Exception e) { if (_warn++ < 3) D.Warn("[TLL] WatchMap 异常：" + e.Message); }
        }

        // ---- 工具 ----
        private static Characters.Abilities.Upgrades.MightGuy.Instance Inst(Characters.Character p)
        {
            try
            {
                if (p.ability == null) return null;
                // Any exception, as well as a missing ability, yields null, which Tick treats as
                // the ability being absent.
                return p.ability.GetInstanceByInstanceType<Characters.Abilities.Upgrades.MightGuy.Instance>();
            }
            catch { return null; }
        }

        private static Character Player()
        {
            try
            {
                var lm = LM();
                return lm != null ? lm.player : null;
            }
            catch { return null; }
        }

        private static LevelManager LM()
        {
            // Shared by Player and WatchMap; null here makes both skip their work for that tick.
            try { var s = Singleton<Service>.Instance; return s != null ? s.levelManager : null; }
            catch { return null; }
        }
    }
}
