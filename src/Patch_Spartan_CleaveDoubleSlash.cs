/*
 * Makes the player repeat a Cleave parry counter once more after a delay. A postfix on
 * Action.DoAction(Motion) keeps only player-owned actions whose node name contains Cleave and
 * either has JustGuard in the node name or Parry in the motion name. It then requires
 * IsDemiGodPlayer to pass. Each accepted action is stamped in _scheduled by instance ID. A
 * coroutine on Plugin.Instance then waits, rechecks the owner, the action and the demigod
 * condition, and calls owner.DoAction with the same motion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Characters;
using Characters.Actions;
using Characters.Gear.Weapons;
using HarmonyLib;
using UnityEngine;

namespace ZalmeZo
{
    internal static class Patch_Spartan_CleaveDoubleSlash
    {
        // 半神完美反击 · 切割成片：再放一次（连挥两刀）
        //   判据：① 变体名含 Cleave ② 变体名含 JustGuard 或片段名含 Parry
        //   ③ 半神玩家（武器名或变体祖先名含 Spartan）→ 排入第二刀
        private const float MinDelay = 0.5f;
        /// <summary>
        /// Seconds of unscaled time during which another trigger from the same Action instance is
        /// ignored.
        /// </summary>
        private const float DedupWindow = 1f;
        private const bool Diag = false;

        /// <summary>
        /// Maps an Action instance ID to the unscaled time its second slash was last queued; the
        /// map is emptied once it holds more than 64 entries.
        /// </summary>
        private static readonly Dictionary<int, float> _scheduled = new Dictionary<int, float>();
        /// <summary>
        /// _log caps info lines at 8 and _err caps failure lines at 5; _err is shared by the
        /// postfix and the coroutine.
        /// </summary>
        private static int _log, _err, _diag;

        internal static void Install(Harmony h)
        {
            try
            {
                var target = AccessTools.Method(typeof(Characters.Actions.Action), "DoAction", new[] { typeof(Characters.Actions.Motion) });
                var post = AccessTools.Method(typeof(Patch_Spartan_CleaveDoubleSlash), "Postfix", new[] { typeof(Characters.Actions.Action), typeof(Characters.Actions.Motion) });
                if (target == null || post == null)
                {
                    D.Err($"[SPTN-CLEAVE2] 缺件 —— 连挥两刀未安装（target={target != null}, post={post != null}）");
                    return;
                }
                h.Patch(target, postfix: new HarmonyMethod(post));
                D.Line("[SPTN-CLEAVE2][PATCHED] Action::DoAction(Motion)（半神完美反击·切割成片 → 连挥两刀；冷却维持原版 30%）");
                return;
            }
            catch (Exception e) { D.Err("[SPTN-CLEAVE2] Install 异常: " + e); }
        }

        private static void Postfix(Characters.Actions.Action __instance, Characters.Actions.Motion motion)
        {
            try
            {
                if (__instance == null || motion == null) return;
                var owner = __instance.owner;
                var isPlayer = false;
                // A throw while reading playerComponents counts as not a player.
                try { isPlayer = owner != null && owner.playerComponents != null; } catch { isPlayer = false; }
                if (!isPlayer) return;

                var variantName = __instance.transform != null ? __instance.transform.name : "(null)";
                var motionName = motion.name != null ? motion.name : "(null)";
                // These name checks ignore case, unlike the ordinal checks in the variant fix
                // code.
                var isCleave = variantName.IndexOf("Cleave", StringComparison.OrdinalIgnoreCase) >= 0;
                var isJustGuard = variantName.IndexOf("JustGuard", StringComparison.OrdinalIgnoreCase) >= 0;
                var isParry = motionName.IndexOf("Parry", StringComparison.OrdinalIgnoreCase) >= 0;

                var weapon = WeaponName(owner);
                if (!isCleave) return;
                if (!isJustGuard && !isParry) return;
                if (!IsDemiGodPlayer(owner, __instance)) return;

                var id = __instance.GetInstanceID();
                var now = Time.unscaledTime;
                float last;
                // A repeat within DedupWindow of the last queue is dropped. For example, after a
                // queue at 10.0s, a call at 10.6s is ignored and one at 11.2s queues again.
                if (_scheduled.TryGetValue(id, out last) && (now - last) < DedupWindow) return;
                if (_scheduled.Count > 64) _scheduled.Clear();
                _scheduled[id] = now;

                // 动作长度的 75% 后出第二刀；最低 0.5s
                var delay = Mathf.Max(MinDelay, motion.length * 0.75f);
                var pl = Plugin.Instance;
                if (pl != null) pl.StartCoroutine(SecondSlash(owner, motion, delay));
                if (_log++ < 8)
                    D.Line("[SPTN-CLEAVE2] 排入第二刀（延迟 " + delay.ToString("0.00") + "s，变体 " + variantName + "，片 " + motionName + "）");
                return;
            }
            catch (Exception e)
            {
                if (_err++ < 5) D.Err("[SPTN-CLEAVE2] DoAction Postfix 异常: " + e.Message);
            }
        }

        private static IEnumerator SecondSlash(Character owner, Characters.Actions.Motion motion, float delay)
        {
            // WaitForSeconds counts scaled time, while the dedup stamp uses unscaled time.
            yield return new WaitForSeconds(delay);
            if (owner == null || motion == null) { if (_err++ < 5) D.Line("[SPTN-CLEAVE2] 第二刀放弃：owner/motion 已失效"); yield break; }
            if (owner.gameObject == null || !owner.gameObject.activeSelf) { if (_err++ < 5) D.Line("[SPTN-CLEAVE2] 第二刀放弃：角色已失活/切场景"); yield break; }
            var act = motion.action;
            if (act == null) { if (_err++ < 5) D.Line("[SPTN-CLEAVE2] 第二刀放弃：motion.action == null（变体可能已卸下）"); yield break; }
            // 再校一次玩家（延迟期间可能已换武器）
            if (!IsDemiGodPlayer(owner, act)) { if (_err++ < 5) D.Line("[SPTN-CLEAVE2] 第二刀放弃：已不是半神（武器=" + WeaponName(owner) + "）"); yield break; }
            try
            {
                owner.DoAction(motion, 1f, false); // 再打一次
                if (_log++ < 8) D.Line("[SPTN-CLEAVE2] 第二刀已打出");
            }
            catch (Exception e) { if (_err++ < 5) D.Err("[SPTN-CLEAVE2] 第二刀异常: " + e.Message); }
        }

        private static string WeaponName(Character c)
        {
            try { var w = Dominator.CurrentWeapon(c); return w != null && w.name != null ? w.name : "(none)"; }
            catch { return "(err)"; }
        }

        private static bool IsDemiGodPlayer(Character c, Characters.Actions.Action action)
        {
            try { if (c.playerComponents == null) return false; } catch { return false; }
            var w = WeaponName(c);
            // 武器名含 Spartan，或变体的祖先节点名含 Spartan
            if (w.IndexOf("Spartan", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            var t = action != null ? action.transform : null;
            var d = 0;
            // Checks up to 8 nodes, starting at the action's own transform and moving up through
            // its parents, for Spartan in any name.
            while (t != null && d < 8) { if (!string.IsNullOrEmpty(t.name) && t.name.IndexOf("Spartan", StringComparison.OrdinalIgnoreCase) >= 0) return true; t = t.parent; d++; }
            // Reached only when neither the weapon nor the ancestors mention Spartan; an "(err)"
            // result from a failed weapon lookup returns false here.
            return w == "(none)"; // 无武器组件但变体仍在 → 放行
        }
    }
}
