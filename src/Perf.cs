/*
 * Gathers frame timing and counters every frame and writes them as two log lines once about five
 * real seconds have passed. Frame is fed each frame with the unscaled delta time and this mod's
 * Stopwatch ticks for that frame. Sync, called once a second, turns the frames and time since its
 * last call into a per-second FPS and keeps the lowest. Tick keeps the highest duration per named
 * task, and Inc counts hot patch calls per slot. All of this lives in shared static fields until
 * Flush prints it and starts a new window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using BepInEx.Configuration;

namespace ZalmeZo
{
    /// <summary>
    /// 性能采样（cfg「全局 / PerfLog」）：开着时每 5 秒输出 1~2 行 [PERF]——
    /// 帧时间、本模组耗时、GC 次数、热补丁调用次数、时间流速，外加 SlowTick 各任务的耗时水位。
    /// </summary>
    internal static class Perf
    {
        internal static ConfigEntry<bool> Log;

        // Slot numbers are the ones the hot patches pass to Inc.
        private static readonly string[] SlotNames = { "Spawn", null, null, "Sweep", null, "TakeDamage", null, "ApplyStatus", "Localization", "Awake" };
        private const float Window = 5f;

        /// <summary>
        /// Sized from SlotNames, so every slot has a counter. Counters for null names keep counting
        /// but are never printed or reset.
        /// </summary>
        private static readonly int[] _calls = new int[SlotNames.Length];
        private static readonly Dictionary<string, double> _taskMax = new Dictionary<string, double>();

        private static float _elapsed;      // 本窗口已过的真实秒数
        private static int _frames;
        private static float _maxFrame;
        private static long _modTicks;
        private static long _modMaxTicks;
        /// <summary>
        /// -1 means no GC baseline has been taken yet; the first Frame call takes it.
        /// </summary>
        private static int _gcStart = -1;

        // Frames and seconds since the last Sync, for the lowest FPS of the window.
        private static int _secFrames;
        private static float _secTime;
        /// <summary>
        /// float.MaxValue means no Sync reading in this window, and Flush then leaves the
        /// lowest-FPS part out.
        /// </summary>
        private static float _lowFps = float.MaxValue;

        /// <summary>每帧都会读，只看配置值。</summary>
        internal static bool On { get { return Log != null && Log.Value; } }

        /// <summary>热补丁调用计数；槽号越界就不计。</summary>
        internal static void Inc(int slot)
        {
            // The uint cast folds the negative check into one comparison: -1 becomes a huge value
            // and fails the bound.
            if ((uint)slot < (uint)_calls.Length) _calls[slot]++;
        }

        /// <summary>每帧：记帧时间和本模组这一帧的耗时（Stopwatch ticks），满 5 秒输出一次。</summary>
        internal static void Frame(float unscaledDt, long modTicks)
        {
            try
            {
                if (_gcStart < 0) _gcStart = GC.CollectionCount(0);
                _frames++;
                _elapsed += unscaledDt;
                _secFrames++;
                _secTime += unscaledDt;
                if (unscaledDt > _maxFrame) _maxFrame = unscaledDt;
                _modTicks += modTicks;
                if (modTicks > _modMaxTicks) _modMaxTicks = modTicks;
                // Flush runs on the frame that brings the total to 5 s or more, so a window can
                // overrun by up to one frame's time.
                if (_elapsed < Window) return;
                Flush();
            }
            catch (Exception e) { if (D.Once("perf_frame")) D.Warn("[PERF] 采样异常: " + e.Message); }
        }

        /// <summary>每秒一次（SlowTick）：推进 FPS 水位，记下这一秒的帧率，取窗口内最低值。</summary>
        internal static void Sync()
        {
            // With no time since the last Sync no rate can be taken, which also avoids dividing by
            // zero.
            if (_secTime <= 0f) return;
            // Example: 58 frames over 1.02 s gives about 56.9 FPS.
            float fps = _secFrames / _secTime;
            if (fps < _lowFps) _lowFps = fps;
            _secFrames = 0;
            _secTime = 0f;
        }

        /// <summary>SlowTick 单个任务的耗时水位（窗口内最大值）。</summary>
        internal static void Tick(string task, double ms)
        {
            if (task == null) return;
            double old;
            // A task seen for the first time in a window is stored whatever its value.
            if (!_taskMax.TryGetValue(task, out old) || ms > old) _taskMax[task] = ms;
        }

        private static void Flush()
        {
            // Converts Stopwatch ticks to milliseconds. At a frequency of 10,000,000 ticks per
            // second, one tick is 0.0001 ms.
            double msPerTick = 1000.0 / Stopwatch.Frequency;
            int gc = GC.CollectionCount(0);
            // _frames is at least 1 here, because Frame increments it before calling Flush, so the
            // averages never divide by zero.
            D.Line("[PERF] " + _elapsed.ToString("0.0") + "s 帧数 " + _frames
                + "｜帧时间 平均 " + (_elapsed * 1000f / _frames).ToString("0.0") + "ms 最长 " + (_maxFrame * 1000f).ToString("0.0") + "ms"
                + (_lowFps < float.MaxValue ? " 最低 FPS " + _lowFps.ToString("0") : "")
                + "｜本模组 平均 " + (_modTicks * msPerTick / _frames).ToString("0.000") + "ms 最长 " + (_modMaxTicks * msPerTick).ToString("0.000") + "ms"
                + "｜GC +" + (gc - _gcStart)
                + "｜时间流速 " + UnityEngine.Time.timeScale.ToString("0.00"));
            var sb = new StringBuilder("[PERF] 热补丁调用");
            for (int i = 0; i < _calls.Length; i++)
            {
                if (SlotNames[i] == null) continue;
                sb.Append(' ').Append(SlotNames[i]).Append('=').Append(_calls[i]);
                _calls[i] = 0;
            }
            // Tasks under 0.01 ms are left off the line but are still cleared with the rest.
            if (_taskMax.Count > 0)
            {
                sb.Append("｜SlowTick 水位");
                foreach (KeyValuePair<string, double> kv in _taskMax)
                    if (kv.Value >= 0.01) sb.Append(' ').Append(kv.Key).Append('=').Append(kv.Value.ToString("0.00")).Append("ms");
                _taskMax.Clear();
            }
            D.Line(sb.ToString());
            _elapsed = 0f;
            _frames = 0;
            _maxFrame = 0f;
            _modTicks = 0;
            _modMaxTicks = 0;
            // The current count becomes the next baseline, so each line shows only the collections
            // in its own window.
            _gcStart = gc;
            _lowFps = float.MaxValue;
        }
    }
}
