using System;
using System.Reflection;
using Characters;
using HarmonyLib;
using UnityEngine;

namespace ZalmeZo
{
    // 五个传说精华（ArchDemon / Balrog / ShadowKnight / RavenLord / Suonisio）的 Quintessence 伤害
    // 补掷一次暴击，玩家暴击率照常参与。来源按攻击者名匹配，或玩家身上带着这些精华。
    internal static class Patch_EssenceCanCrit
    {
        private static int _logRoll;

        private static readonly string[] Sources =
            { "ArchDemon", "Balrog", "ShadowKnight", "RavenLord", "Suonisio" };

        // 玩家是否带着精华，每秒最多扫描一次。
        private static Characters.Character _lastPlayer;
        private static float _nextScan;
        private static bool _equipped;

        internal static void Install(Harmony h)
        {
            try
            {
                MethodInfo target = AccessTools.Method(
                    typeof(Characters.Damage), "Evaluate", new Type[] { typeof(bool) });
                MethodInfo pre = AccessTools.Method(typeof(Patch_EssenceCanCrit), "Prefix");
                if (target == null || pre == null)
                {
                    D.Err("[ESS-CRIT] 缺件 —— 精华暴击未安装（target=" + (target != null)
                        + ", pre=" + (pre != null) + "）");
                    return;
                }
                // Prefix 在 Evaluate 之前给 critical 赋值；不改 Evaluate 内部。
                h.Patch(target, prefix: new HarmonyMethod(pre));
                D.Line("[ESS-CRIT][PATCHED] Characters.Damage::Evaluate（五个传说精华的 "
                    + "Quintessence 伤害补掷暴击）");
            }
            catch (Exception ex)
            {
                D.Err("[ESS-CRIT] Install 异常: " + ex);
            }
        }

        /// <summary>
        /// The damage is taken by ref so the write to critical lands on the instance that Evaluate
        /// goes on to use.
        /// </summary>
        private static void Prefix(ref Characters.Damage __instance)
        {
            try
            {
                // 只补精华伤害。
                if (__instance.motionType != Characters.Damage.MotionType.Quintessence) { return; }

                Characters.Character senderCharacter = null;
                // Any of the three sources may be missing. Each lookup is guarded on its own so
                // one failure doesn't skip the others.
                try { senderCharacter = __instance.attacker.character; } catch { }
                string sender = null;
                try
                {
                    if (senderCharacter != null && senderCharacter.gameObject != null)
                    {
                        sender = senderCharacter.gameObject.name;
                    }
                }
                catch { }

                string src = null;
                try
                {
                    if (__instance.attacker.transform != null)
                    {
                        src = __instance.attacker.transform.name;
                    }
                }
                catch { }

                // canCritical still applies, so damage marked as non-critical is never rerolled.
                // EquippedOnPlayer only adds the carry test; the name tests work without it.
                if ((Matches(sender) || Matches(src) || EquippedOnPlayer(senderCharacter))
                    && __instance.canCritical)
                {
                    // 有预设暴击就用预设，否则按暴击率随机。只动这个伤害包，不改任何角色属性。
                    PriorityList<bool> pri = __instance.guaranteedCritical;
                    // A non-empty guaranteedCritical list takes precedence. Its first entry
                    // decides, with no random roll.
                    if (pri != null && pri.Count > 0)
                    {
                        __instance.critical = pri[0];
                    }
                    else
                    {
                        __instance.critical = MMMaths.Chance(__instance.criticalChance);
                    }

                    if (__instance.critical)
                    {
                        // Only the first 10 critical rolls are logged.
                        if (_logRoll++ < 10)
                        {
                            D.Line("[ESS-CRIT] 精华暴击：" + (sender ?? src)
                                + "（chance=" + __instance.criticalChance.ToString("0.###") + "）");
                        }
                    }
                }
            }
            catch { }
        }

        private static bool Matches(string n)
        {
            if (string.IsNullOrEmpty(n)) { return false; }
            for (int i = 0; i < Sources.Length; i++)
            {
                if (n.IndexOf(Sources[i], StringComparison.OrdinalIgnoreCase) >= 0) { return true; }
            }
            return false;
        }

        private static bool EquippedOnPlayer(Characters.Character c)
        {
            // If the sender is not a player, the last player seen here is scanned instead.
            Characters.Character p = _lastPlayer;
            try
            {
                if (c != null && c.playerComponents != null) { p = c; _lastPlayer = c; }
            }
            catch { }
            if (p == null) { return false; }

            float t = 0f;
            try { t = Time.unscaledTime; } catch { }
            // Between scans the cached answer is returned, so it can be up to one second stale.
            // Unscaled time keeps the interval independent of timeScale.
            if (t < _nextScan) { return _equipped; }

            _nextScan = t + 1f;
            bool found = false;
            try { found = ScanChildren(p.transform, 0); }
            catch { }
            _equipped = found;
            return found;
        }

        private static bool ScanChildren(UnityEngine.Transform t, int depth)
        {
            // Depth 0 is the root itself, so the root and four levels below it are searched.
            if (t == null || depth > 4) { return false; }

            string name;
            try { name = t.name; }
            catch { return false; }

            if (Matches(name)) { return true; } // 名字含精华名即算，克隆体后缀不影响。

            int n;
            try { n = t.childCount; }
            catch { return false; }

            for (int i = 0; i < n; i++)
            {
                UnityEngine.Transform child = null;
                try { child = t.GetChild(i); }
                catch { child = null; }
                if (child != null && ScanChildren(child, depth + 1))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
