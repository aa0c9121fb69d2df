// Stand-in for UnityEngine's Time, Input and KeyCode; the host program drives both (the real engine can't be had here).
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        static double s_time, s_unscaled, s_realtime;
        public static float time { get => (float)s_time; set => s_time = value; }
        internal static double timeAsDouble => s_time;
        public static float deltaTime { get; set; } = 1f / 60f;
        public static float unscaledDeltaTime { get; set; } = 1f / 60f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static float unscaledTime { get => (float)s_unscaled; set => s_unscaled = value; }
        public static double unscaledTimeAsDouble { get => s_unscaled; set => s_unscaled = value; }
        public static float realtimeSinceStartup { get => (float)s_realtime; set => s_realtime = value; }
        public static double realtimeSinceStartupAsDouble { get => s_realtime; set => s_realtime = value; }
        public static int frameCount { get; set; }

        /// <summary>Host hook: one frame of <paramref name="dt"/> seconds passes.</summary>
        public static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            // deltaTime is dt times timeScale with no upper limit, unlike Unity, which caps it at
            // Time.maximumDeltaTime.
            deltaTime = dt * timeScale;
            s_unscaled += dt;
            s_realtime += dt;
            s_time += dt * timeScale;
        }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>(), s_down = new HashSet<KeyCode>(), s_pending = new HashSet<KeyCode>();
        static readonly Dictionary<string, float> s_axes = new Dictionary<string, float>();

        /// <summary>Host hook: the key goes down during the next frame only (GetKeyDown and GetKey true for that frame).</summary>
        public static void Press(KeyCode key) { lock (s_pending) s_pending.Add(key); }
        /// <summary>Host hook: keep a key (or mouse button) held down, or release it.</summary>
        public static void SetHeld(KeyCode key, bool held) { if (held) s_held.Add(key); else s_held.Remove(key); }
        public static void SetAxis(string axisName, float value) => s_axes[axisName] = value;
        public static Vector2 mouseScrollDelta { get; set; }

        /// <summary>Called by EngineHost.Frame: this frame's presses become active, last frame's end.</summary>
        public static void BeginFrame()
        {
            s_down.Clear();
            lock (s_pending) { s_down.UnionWith(s_pending); s_pending.Clear(); }
        }

        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKey(KeyCode key) => s_down.Contains(key) || s_held.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        /// <summary>
        /// An axis that was never set reads 0 in this stub, unlike Unity, which throws an
        /// ArgumentException for an axis not set up.
        /// </summary>
        public static float GetAxisRaw(string axisName) => s_axes.TryGetValue(axisName, out var v) ? v : 0f;
    }

    /// <summary>
    /// Only some of Unity's key codes are defined here, with the same numbers.
    /// </summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }
}
