/*
 * Writes the mod's log lines through Plugin's logger with a "[DM] " prefix and limits repeats.
 * Allow and Once gate caller-chosen keys, either by a count per time window or once per process.
 * Err and Warn share a private throttle keyed on the message text. Line and Check always write,
 * and Dbg writes only when the gear diagnostic setting is on.
 */
using System;
using System.Collections.Generic;

namespace ZalmeZo
{
    internal static class D
    {
        private const string Tag = "[DM] ";

        // 键名 -> [计数, 窗口起点毫秒]
        private static readonly Dictionary<string, int[]> _buckets = new Dictionary<string, int[]>();

        // 整局只输出 1 次的键名
        private static readonly HashSet<string> _once = new HashSet<string>();

        /// <summary>按键名限流：windowMs 毫秒窗口内最多返回 max 次 true。</summary>
        internal static bool Allow(string key, int max, int windowMs)
        {
            int[] b;
            if (!_buckets.TryGetValue(key, out b))
            {
                b = new int[2];
                _buckets[key] = b;
            }
            long now = Environment.TickCount;
            // The window restarts once more than windowMs has passed, or when the tick count has
            // wrapped below the stored start. For example, with max 3 and windowMs 1000, calls at
            // 0, 200 and 400 ms return true, a call at 600 ms returns false, and a call at 1100 ms
            // opens a new window and returns true.
            if (now - b[1] > windowMs || now < b[1])
            {
                b[1] = (int)now;
                b[0] = 0;
            }
            return ++b[0] <= max;
        }

        /// <summary>同一键整局只返回 1 次 true。</summary>
        internal static bool Once(string key)
        {
            // Keys are never removed, so each key returns true at most once per process.
            if (_once.Contains(key)) return false;
            _once.Add(key);
            return true;
        }

        internal static void Line(string s) { Plugin.L(Tag + s); }

        // 宏体 msg → [计数, 窗口起点 tick（毫秒）]
        private static readonly Dictionary<string, int[]> _warnBucket = new Dictionary<string, int[]>();

        /// <summary>
        /// 同一消息（前 80 字符当键）10 秒窗口内最多写 3 次，超出则丢。
        /// </summary>
        private static bool Throttled(string s)
        {
            if (string.IsNullOrEmpty(s)) return true;
            // Returns true when the message may be written, and null or empty text always passes.
            // Messages that share their first 80 characters share one count.
            string k = s.Length > 80 ? s.Substring(0, 80) : s;
            int[] b;
            if (!_warnBucket.TryGetValue(k, out b))
            {
                // Past 512 distinct keys the whole table is dropped, which also resets counts
                // still inside their window.
                if (_warnBucket.Count > 512) _warnBucket.Clear();
                b = new int[2];
                _warnBucket[k] = b;
            }
            long now = Environment.TickCount;
            if (now - b[1] > 10000L || now < b[1])
            {
                b[1] = (int)now;
                b[0] = 0;
            }
            return ++b[0] <= 3;
        }

        internal static void Err(string s)
        {
            if (Throttled(s)) Plugin.LE(Tag + s);
        }

        internal static void Warn(string s)
        {
            if (Throttled(s)) Plugin.LW(Tag + s);
        }

        internal static void Check(string name, bool ok)
        {
            Line((ok ? "[OK]   " : "[FAIL] ") + name);
        }

        internal static void Dbg(string s)
        {
            if (GearMod.Diag != null && GearMod.Diag.Value)
            {
                Plugin.L(Tag + s);
            }
        }
    }
}
