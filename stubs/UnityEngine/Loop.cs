// Stand-in for the Unity engine's player loop, Time, Input and Debug. The host steps frames with
// EngineLoop.Frame()/Run(seconds): each frame runs Update, then whole FixedUpdate steps at Time.fixedDeltaTime,
// then LateUpdate, then OnGUI on every live, enabled MonoBehaviour ([DefaultExecutionOrder] honoured).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// EngineLoop keeps the registered objects and delayed actions. Frame advances Time, promotes
    /// the keys pressed since the last frame in Input, calls Start once per behaviour, then the
    /// per-frame messages, and finally fires the timers that are due. Reset clears all of it
    /// between runs.
    /// </summary>
    public static class EngineLoop
    {
        private static readonly List<GameObject> objects = new();
        private static readonly List<(float time, Action action)> timers = new();
        private static float fixedAccumulator;

        internal static void Register(GameObject go) => objects.Add(go);
        internal static void Unregister(GameObject go) => objects.Remove(go);
        internal static IEnumerable<GameObject> AllGameObjects() => objects.ToArray();
        internal static void Later(float delay, Action action) => timers.Add((Time.time + delay, action));

        /// <summary>Runs one frame of <paramref name="deltaTime"/> seconds (default 1/60).</summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime;
            Input.BeginFrame();
            RunAll("Start", b => !b.started, b => b.started = true);
            // Unity runs a frame's FixedUpdate steps before Update; this stub runs them after, so
            // code that relies on that order sees it reversed.
            RunAll("Update");
            fixedAccumulator += deltaTime;
            while (fixedAccumulator >= Time.fixedDeltaTime - 1e-6f)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                Time.inFixedTimeStep = true;
                RunAll("FixedUpdate");
                Time.inFixedTimeStep = false;
                Time.deltaTime = deltaTime;
            }
            RunAll("LateUpdate");
            // Called once per frame here, while Unity can call OnGUI several times per frame, once
            // per GUI event.
            RunAll("OnGUI");
            foreach (var timer in timers.Where(t => t.time <= Time.time).ToList())
            {
                timers.Remove(timer);
                timer.action();
            }
        }

        /// <summary>Runs frames for <paramref name="seconds"/> seconds.</summary>
        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            for (float t = 0; t < seconds - 1e-5f; t += deltaTime) Frame(deltaTime);
        }

        /// <summary>Destroys every object and resets the clocks (between tests).</summary>
        public static void Reset()
        {
            foreach (GameObject go in objects.ToArray()) if (go && go.transform.parent == null) Object.Destroy(go);
            objects.Clear();
            timers.Clear();
            fixedAccumulator = 0;
            Time.time = Time.fixedTime = 0;
            Time.frameCount = 0;
            Input.ReleaseAll();
        }

        private static void RunAll(string message, Func<MonoBehaviour, bool> filter = null, Action<MonoBehaviour> before = null)
        {
            var live = objects.ToArray().Where(g => g && g.activeInHierarchy)
                .SelectMany(g => g.GetComponents<MonoBehaviour>())
                .OrderBy(b => b.ExecutionOrder).ToList();
            foreach (MonoBehaviour b in live)
            {
                if (!b || !b.isActiveAndEnabled || (filter != null && !filter(b))) continue;
                before?.Invoke(b);
                b.Invoke(message);
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
        public static bool inFixedTimeStep { get; internal set; }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new(), pressedThisFrame = new(), pending = new();

        /// <summary>The host presses (down=true) or releases a key; GetKeyDown is true in the next frame.</summary>
        public static void SetKey(KeyCode key, bool down)
        {
            if (down && held.Add(key)) pending.Add(key);
            else if (!down) held.Remove(key);
        }
        internal static void ReleaseAll() { held.Clear(); pending.Clear(); pressedThisFrame.Clear(); }
        internal static void BeginFrame()
        {
            pressedThisFrame.Clear();
            pressedThisFrame.UnionWith(pending);
            pending.Clear();
        }
        public static bool GetKey(KeyCode key) => held.Contains(key) || pressedThisFrame.Contains(key);
        public static bool GetKeyDown(KeyCode key) => pressedThisFrame.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
    }

    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine(message);
        public static void LogWarning(object message) => System.Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => System.Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception e) => System.Console.Error.WriteLine(e);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6, JoystickButton0
    }
}
