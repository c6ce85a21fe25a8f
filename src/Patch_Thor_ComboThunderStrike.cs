/*
 * Adds an extra thunder strike on the second and fourth hits of a Torr player's normal-attack
 * combo. Install looks up the combo's private index field and patches Action.DoAction(Motion) with
 * a postfix; if either lookup fails, nothing is patched. After each DoAction, the postfix keeps
 * only a player-owned normal-attack ComboAction whose owner has a TorrPassive instance. It then
 * gets a HasGauge gate under that combo, cached per combo, and runs it for the owner.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Characters;
using Characters.Abilities;
using Characters.Abilities.Weapons.Torr;
using Characters.Actions;
using Characters.Gear.Weapons.Gauges;
using Characters.Operations;
using Characters.Operations.Decorator;
using HarmonyLib;
using UnityEngine;
using Action = Characters.Actions.Action;

namespace ZalmeZo
{
    /// <summary>
    /// 雷神（Torr）普攻补雷：
    ///  · hook `Action.DoAction(Motion)` 的 Postfix；只认普攻类 ComboAction；
    ///  · 读 `ComboAction._current`，为 1 或 3（第 2/4 段）时补放雷霆（第 3/5 段原版自带）；
    ///  · 只给玩家、且带 TorrPassive 的角色；
    ///  · 补雷 = 在该连击下找到 HasGauge 闸门（优先名为 "Operation" 的）并 Run，力不足由闸门自己拦下。
    /// </summary>
    internal static class Patch_Thor_ComboThunderStrike
    {
        private static FieldInfo _fCurrent;     // private int ComboAction._current
        /// <summary>
        /// Optional: if it is missing, the patch still installs and the log leaves out the power
        /// reading.
        /// </summary>
        private static FieldInfo _fGauge;       // TorrPassive._gauge（只用于日志显示力）

        private const string GateName = "Operation";                 // 优先选用的 HasGauge 所在对象名
        private static int _log, _err;

        /// <summary>
        /// Keyed by the combo's Unity instance ID, and cleared all at once rather than trimmed.
        /// </summary>
        private static readonly Dictionary<int, HasGauge> _gate = new Dictionary<int, HasGauge>(8);

        internal static void Install(Harmony h)
        {
            try
            {
                _fCurrent = AccessTools.Field(typeof(ComboAction), "_current");
                if (_fCurrent == null) { D.Err("[THOR] 取不到 ComboAction._current —— 普攻补雷未安装"); return; }
                _fGauge = AccessTools.Field(typeof(TorrPassive), "_gauge");

                var mDo = AccessTools.Method(typeof(Action), "DoAction",
                              new[] { typeof(Motion) });
                // The postfix takes only the instance; Harmony binds __instance by name, so no
                // other arguments are needed.
                var mPostfix = AccessTools.Method(typeof(Patch_Thor_ComboThunderStrike), "DoActionPostfix",
                              new[] { typeof(Action) });
                if (mDo == null || mPostfix == null)
                { D.Err("[THOR] 找不到 Action::DoAction(Motion) —— 普攻补雷未安装"); return; }

                h.Patch(mDo, postfix: new HarmonyMethod(mPostfix));
                D.Line("[THOR][PATCHED] Action::DoAction —— 雷神普攻第 2/4 段补放雷霆（第 3/5 段原版自带；力 ≥ 1 才放；四个形态通用）");
            }
            catch (Exception e) { D.Err("[THOR] Install 异常: " + e); }
        }

        // Postfix：DoAction 返回后读 _current。
        private static void DoActionPostfix(Action __instance)
        {
            try
            {
                if (__instance == null) return;
                // Checking the type before the cast skips non-attack actions before any reflection
                // read.
                if (__instance.type != Action.Type.NormalAttack) return;   // 只认普攻
                var combo = __instance as ComboAction;
                if (combo == null) return;
                var cur = _fCurrent.GetValue(combo);
                if (!(cur is int)) return;
                int i = (int)cur;
                // _current is zero-based and is read after DoAction has run, so 1 and 3 appear as
                // hits 2 and 4 in the log (i + 1).
                if (i != 1 && i != 3) return;                              // 只补第 2/4 段
                var p = combo.owner;
                if (p == null || p.ability == null) return;
                // A null playerComponents marks a non-player character, which is skipped.
                if (p.playerComponents == null) return;                    // 只给玩家
                var tp = p.ability.GetInstanceByInstanceType<TorrPassive.Instance>();
                if (tp == null || tp.ability == null) return;
                var gate = GateOf(combo);
                if (gate == null) return;
                gate.Run(p);

                // Only the first twenty strikes are logged, and the power reading is dropped if it
                // fails.
                if (_log++ < 20)
                {
                    string power = "";
                    try
                    {
                        var g = _fGauge == null ? null : _fGauge.GetValue(tp.ability) as ValueGauge;
                        if (g != null) power = "，力 " + (int)g.currentValue + " / " + (int)g.maxValue;
                    }
                    catch { }
                    D.Line("[THOR] 普攻第 " + (i + 1) + " 段 → 补放雷霆（" + gate.gameObject.name + "）" + power);
                }
            }
            catch (Exception e) { if (_err++ < 3) D.Err("[THOR] Postfix 异常: " + e.Message); }
        }

        // 每个连击的闸门按实例缓存；缓存过多时清空。
        private static HasGauge GateOf(ComboAction combo)
        {
            int key = combo.GetInstanceID();
            HasGauge cached;
            // A stored null is not reused, so a combo with no gate is searched again on every
            // call.
            if (_gate.TryGetValue(key, out cached) && cached != null) return cached;
            cached = FindGate(combo);
            // The clear happens before inserting, so the dictionary holds at most 65 entries.
            if (_gate.Count > 64) _gate.Clear();
            _gate[key] = cached;
            return cached;
        }

        // 连击下的 HasGauge：名为 GateName 的优先，否则取第一个。
        private static HasGauge FindGate(ComboAction combo)
        {
            // Inactive children are included. An exact ordinal name match returns at once;
            // otherwise the first non-null gate is used.
            var gates = combo.GetComponentsInChildren<HasGauge>(true);
            if (gates == null || gates.Length == 0) return null;
            HasGauge first = null;
            for (int k = 0; k < gates.Length; k++)
            {
                var g = gates[k];
                if (g == null || g.gameObject == null) continue;
                if (string.Equals(g.gameObject.name, GateName, StringComparison.Ordinal)) return g;
                if (first == null) first = g;
            }
            return first;
        }
    }
}
