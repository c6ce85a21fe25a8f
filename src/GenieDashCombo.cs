using System;
using System.Collections.Generic;
using Characters;
using Characters.Gear.Weapons;
using Characters.Operations.Summon;
using UnityEngine;
using Action = Characters.Actions.Action;

namespace ZalmeZo
{
    /// <summary>
    /// 神灯精灵的疾驰分身：Genie_2 疾驰每段召出 2 个、Genie_3 每段 3 个；Genie_3 放技能召出 6 个。
    /// 分身由玩家为 owner 召出，伤害按本体结算。
    /// </summary>
    internal static class GenieDashCombo
    {
        private const int SkillClones = 6;
        private const float SkillDedupWindow = 1f;

        // 本类自己在跑分身召唤时为 true：这些召唤原样放行，不再回响。
        private static bool _echoing;
        // 技能动作实例 ID → 上次回响时刻（同一次技能的后续 motion 不再回响）
        private static readonly Dictionary<int, float> _skillSeen = new Dictionary<int, float>();
        private static int _log, _err;

        /// <summary>
        /// After Action.DoAction: a Genie_3 player's skill runs the weapon's dash-clone summon 6
        /// times. The same action within 1 s (its later motions) is not echoed again.
        /// </summary>
        internal static void SkillEcho(Action action)
        {
            if (_echoing) return;
            try
            {
                if (action == null || action.type != Action.Type.Skill) return;
                Character owner = action.owner;
                if (owner == null || owner.playerComponents == null) return;
                Weapon w = Dominator.CurrentWeapon(owner);
                if (ClonesPerSegment(w) != 3) return;   // 只有 Genie_3

                int id = action.GetInstanceID();
                float now = Time.unscaledTime;
                float last;
                if (_skillSeen.TryGetValue(id, out last) && now - last < SkillDedupWindow) return;
                if (_skillSeen.Count > 64) _skillSeen.Clear();
                _skillSeen[id] = now;

                SummonOperationRunner runner = DashRunnerOf(w);
                if (runner == null)
                {
                    if (D.Once("genie_no_dash_runner")) D.Warn("[GENIE] 找不到疾驰分身召唤（" + w.name + " 的 Dash 动作下无 SummonOperationRunner）");
                    return;
                }
                _echoing = true;
                try { for (int i = 0; i < SkillClones; i++) runner.Run(owner); }
                finally { _echoing = false; }
                if (_log++ < 8) D.Line("[GENIE] 技能 → 召出 " + SkillClones + " 个疾驰分身");
            }
            catch (Exception e) { if (_err++ < 5) D.Err("[GENIE] SkillEcho 异常: " + e.Message); }
        }

        /// <summary>
        /// Before SummonOperationRunner.Run: a summon under a Dash action of a Genie_2 / Genie_3
        /// player is run 1 / 2 extra times here, then the original runs as well. Always returns
        /// true, so the original summon is never skipped.
        /// </summary>
        internal static bool DashEchoes(SummonOperationRunner runner, Character owner)
        {
            if (_echoing) return true;
            try
            {
                if (runner == null || owner == null || owner.playerComponents == null) return true;
                int n = ClonesPerSegment(Dominator.CurrentWeapon(owner));
                if (n <= 1) return true;
                Action a = runner.GetComponentInParent<Action>();
                if (a == null || a.type != Action.Type.Dash) return true;
                _echoing = true;
                try { for (int i = 1; i < n; i++) runner.Run(owner); }
                finally { _echoing = false; }
                if (_log++ < 8) D.Line("[GENIE] 疾驰一段 → 召出 " + n + " 个疾驰分身");
            }
            catch (Exception e) { if (_err++ < 5) D.Err("[GENIE] DashEchoes 异常: " + e.Message); }
            return true;
        }

        // 每段疾驰的分身数：Genie_3 → 3，Genie_2 → 2，其它 → 1（原版）。
        private static int ClonesPerSegment(Weapon w)
        {
            string n = w == null ? null : w.name;
            if (string.IsNullOrEmpty(n)) return 1;
            if (n.StartsWith("Genie_3", StringComparison.Ordinal)) return 3;
            if (n.StartsWith("Genie_2", StringComparison.Ordinal)) return 2;
            return 1;
        }

        // 武器的 Dash 动作下第一个分身召唤。
        private static SummonOperationRunner DashRunnerOf(Weapon w)
        {
            Action[] actions = w.GetComponentsInChildren<Action>(true);
            for (int i = 0; i < actions.Length; i++)
            {
                if (actions[i] == null || actions[i].type != Action.Type.Dash) continue;
                SummonOperationRunner r = actions[i].GetComponentInChildren<SummonOperationRunner>(true);
                if (r != null) return r;
            }
            return null;
        }
    }
}
