// Stand-in for the Unity engine's static services (UnityEngine Time, Random, Input, Debug, Screen, Application, SceneManager), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }
        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = Math.Max(0, dt);
            unscaledTime += unscaledDeltaTime;
            deltaTime = unscaledDeltaTime * timeScale;
            time += deltaTime;
        }
    }

    // A seeded xorshift128 generator; its whole state can be read and restored.
    public static class Random
    {
        [Serializable] public struct State { public int s0, s1, s2, s3; }
        static State st;
        static Random() => InitState(Environment.TickCount);
        public static State state { get => st; set => st = value; }
        public static void InitState(int seed)
        {
            uint a = (uint)seed, b = a * 1812433253u + 1, c = b * 1812433253u + 1, d = c * 1812433253u + 1;
            st = new State { s0 = (int)a, s1 = (int)b, s2 = (int)c, s3 = (int)d };
        }
        static uint Next()
        {
            uint t = (uint)st.s0, s = (uint)st.s3;
            t ^= t << 11; t ^= t >> 8;
            st.s0 = st.s1; st.s1 = st.s2; st.s2 = st.s3;
            st.s3 = (int)(s ^ (s >> 19) ^ t);
            return (uint)st.s3;
        }
        public static float value => (Next() & 0x7FFFFF) / 8388607f;
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max)
        {
            if (min == max) return min;
            return max > min ? min + (int)(Next() % (uint)(max - min)) : min - (int)(Next() % (uint)(min - max));
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    // Keys and mouse buttons as the host sets them. A key held during a frame is "down" in the first frame it is
    // held and "up" in the first frame after it is released.
    public static class Input
    {
        static readonly HashSet<KeyCode> want = new(), held = new(), prev = new(), down = new(), up = new(), once = new();
        static Vector2 wheel, nextWheel;
        /// <summary>Host hook: presses a key for the next frame (down and held then, up in the frame after).</summary>
        public static void Press(KeyCode key) { want.Add(key); once.Add(key); }
        /// <summary>Host hook: holds or releases a key from the next frame on.</summary>
        public static void SetKey(KeyCode key, bool pressed) { if (pressed) want.Add(key); else want.Remove(key); }
        /// <summary>Host hook: clicks mouse button (0 left, 1 right, 2 middle) for the next frame.</summary>
        public static void Click(int button = 0) => Press(KeyCode.Mouse0 + button);
        /// <summary>Host hook: holds or releases a mouse button from the next frame on (for drags).</summary>
        public static void SetMouseButton(int button, bool pressed) => SetKey(KeyCode.Mouse0 + button, pressed);
        /// <summary>Host hook: scrolls the wheel for the next frame (y &gt; 0 is up).</summary>
        public static void Scroll(float y) => nextWheel.y += y;
        /// <summary>Host hook too: the pointer's position in screen pixels, origin bottom-left.</summary>
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta => wheel;
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        internal static void BeginFrame()
        {
            held.Clear(); held.UnionWith(want);
            down.Clear(); down.UnionWith(held.Except(prev));
            up.Clear(); up.UnionWith(prev.Except(held));
            want.ExceptWith(once); once.Clear();
            wheel = nextWheel; nextWheel = Vector2.zero;
        }
        internal static void EndFrame() { prev.Clear(); prev.UnionWith(held); }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }
    public static class Debug
    {
        static void Write(LogType type, object message)
        {
            var text = message?.ToString() ?? "Null";
            (type == LogType.Log ? Console.Out : Console.Error).WriteLine($"[Unity {type}] {text}");
            Application.Raise(text, type);
        }
        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception e) => Write(LogType.Exception, e);
        public static void LogException(Exception e, Object context) => Write(LogType.Exception, e);
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        /// <summary>Host hook too: the screen size that UI layout and the pointer use.</summary>
        public static void SetResolution(int w, int h, bool fullscreen) { width = w; height = h; }
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Application
    {
        // Host sets these (stand-in): version, product, folders, focus.
        public static string version { get; set; } = "0.0.0";
        public static string dataPath { get; set; } = AppDomain.CurrentDomain.BaseDirectory;
        public static string persistentDataPath { get; set; } = AppDomain.CurrentDomain.BaseDirectory;
        public static bool isFocused { get; set; } = true;
        public static bool isPlaying => true;
        /// <summary>Host hook: true once Quit was called; the host then stops its frame loop.</summary>
        public static bool QuitRequested { get; private set; }
        public static event Action quitting;
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Raise(string text, LogType type) => logMessageReceived?.Invoke(text, "", type);
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (QuitRequested) return;
            QuitRequested = true;
            foreach (var b in Object.FindObjectsOfType<MonoBehaviour>()) b.Call("OnApplicationQuit");
            quitting?.Invoke();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    public struct Scene { public string name { get; internal set; } }

    // A scene load takes effect at the end of the frame it is asked in: objects not kept by DontDestroyOnLoad are
    // destroyed, then sceneLoaded is raised (the game stand-in builds the scene's objects there).
    public static class SceneManager
    {
        static Scene active = new() { name = "" };
        static readonly Queue<(string name, AsyncOperation op)> pending = new();
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => active;
        public static void LoadScene(string name) => LoadSceneAsync(name);
        public static AsyncOperation LoadSceneAsync(string name)
        {
            var op = new AsyncOperation();
            pending.Enqueue((name, op));
            return op;
        }
        internal static void Pump()
        {
            while (pending.Count > 0)
            {
                var (name, op) = pending.Dequeue();
                EngineLoop.DestroySceneObjects();
                active = new Scene { name = name };
                sceneLoaded?.Invoke(active, LoadSceneMode.Single);
                op.Finish();
            }
        }
    }
}
