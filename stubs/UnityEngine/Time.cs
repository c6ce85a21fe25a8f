// Stand-in for the Unity engine (not the real engine): Time, Input, KeyCode, PlayerPrefs, Debug.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Advanced only by StandIn.Step.</summary>
    public static class Time
    {
        internal static double s_time, s_unscaledTime;

        public static float time { get { return (float)s_time; } }
        public static float unscaledTime { get { return (float)s_unscaledTime; } }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }

        /// <summary>
        /// deltaTime is dt times timeScale with no upper limit, unlike Unity, which caps it at
        /// Time.maximumDeltaTime.
        /// </summary>
        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            s_unscaledTime += dt;
            s_time += deltaTime;
            frameCount++;
        }

        internal static void ResetAll()
        {
            s_time = s_unscaledTime = 0;
            deltaTime = unscaledDeltaTime = 0f;
            timeScale = 1f;
            frameCount = 0;
        }
    }

    /// <summary>
    /// State is set by the caller with the stand-in-only SetKey / SetScroll.
    /// A key-down edge and a scroll delta last until the end of the next StandIn.Step.
    /// </summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        // edge -> frameCount at whose Step end it expires
        static readonly Dictionary<KeyCode, int> s_down = new Dictionary<KeyCode, int>();
        static Vector2 s_scroll;
        static int s_scrollUntil;

        public static bool GetKey(KeyCode key) { return s_held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return s_down.ContainsKey(key); }

        public static Vector2 mouseScrollDelta { get { return s_scroll; } }

        // ---- stand-in only ----
        public static void SetKey(KeyCode key, bool down)
        {
            if (down == s_held.Contains(key)) return;
            if (down) { s_held.Add(key); s_down[key] = Time.frameCount + 1; }
            else s_held.Remove(key);
        }

        public static void SetScroll(Vector2 delta)
        {
            s_scroll = delta;
            s_scrollUntil = Time.frameCount + 1;
        }

        internal static void EndFrame()
        {
            Expire(s_down);
            if (s_scrollUntil <= Time.frameCount) s_scroll = Vector2.zero;
        }

        static void Expire(Dictionary<KeyCode, int> edges)
        {
            foreach (KeyCode k in new List<KeyCode>(edges.Keys))
                if (edges[k] <= Time.frameCount) edges.Remove(k);
        }

        internal static void ResetAll()
        {
            s_held.Clear(); s_down.Clear();
            s_scroll = Vector2.zero;
        }
    }

    /// <summary>Unity's key codes (names and values), parsed from config strings by name.</summary>
    public enum KeyCode
    {
        None = 0,
        Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52,
        Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109,
        N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260,
        Keypad5 = 261, Keypad6 = 262, Keypad7 = 263, Keypad8 = 264, Keypad9 = 265,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270,
        KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289,
        F9 = 290, F10 = 291, F11 = 292, F12 = 293, F13 = 294, F14 = 295, F15 = 296,
        Numlock = 300, CapsLock = 301, ScrollLock = 302,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312,
        AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329,
        JoystickButton0 = 330, JoystickButton1 = 331, JoystickButton2 = 332, JoystickButton3 = 333, JoystickButton4 = 334,
        JoystickButton5 = 335, JoystickButton6 = 336, JoystickButton7 = 337, JoystickButton8 = 338, JoystickButton9 = 339,
        JoystickButton10 = 340, JoystickButton11 = 341, JoystickButton12 = 342, JoystickButton13 = 343, JoystickButton14 = 344,
        JoystickButton15 = 345, JoystickButton16 = 346, JoystickButton17 = 347, JoystickButton18 = 348, JoystickButton19 = 349,
    }

    /// <summary>In memory only.</summary>
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> s_values = new Dictionary<string, object>();

        public static string GetString(string key, string defaultValue)
        {
            object v;
            return s_values.TryGetValue(key, out v) && v is string ? (string)v : defaultValue;
        }

        public static string GetString(string key) { return GetString(key, ""); }
        public static void SetString(string key, string value) { s_values[key] = value; }

        public static int GetInt(string key, int defaultValue = 0)
        {
            object v;
            return s_values.TryGetValue(key, out v) && v is int ? (int)v : defaultValue;
        }

        public static void SetInt(string key, int value) { s_values[key] = value; }

        public static void DeleteAll() { s_values.Clear(); }
        /// <summary>
        /// Does nothing, unlike Unity's Save, which writes the values to disk, so nothing set here
        /// outlives the process.
        /// </summary>
        public static void Save() { }
    }

    public static class Debug
    {
        /// <summary>
        /// These only print to standard output with a Warning:, Error: or Exception: prefix, unlike
        /// Unity, which writes to its console and log file with a severity and a stack trace.
        /// </summary>
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.WriteLine("Error: " + message); }
        public static void LogException(Exception exception) { Console.WriteLine("Exception: " + exception); }
    }
}
