// Stand-in for the Unity player loop: the host (example, tests) asks for a frame, and the loop runs
// Awake/OnEnable/Start/Update/LateUpdate of the live behaviours, steps their coroutines and ends what
// was destroyed. Time advances by the frame's delta; at the end of the frame input controls record
// their values as the previous frame's.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private static readonly List<MonoBehaviour> _behaviours = new();
        private static readonly HashSet<MonoBehaviour> _started = new(ReferenceEqualityComparer.Instance);
        private static readonly HashSet<MonoBehaviour> _awake = new(ReferenceEqualityComparer.Instance);
        private static readonly List<(float at, Action act)> _timers = new();

        /// <summary>Runs one frame of deltaTime seconds (scaled by Time.timeScale for Time.time).</summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            // No FixedUpdate is ever called here, unlike Unity's player loop, which runs it at
            // fixedDeltaTime steps.
            Time.Advance(deltaTime);
            foreach (var t in _timers.Where(t => t.at <= Time.time).ToList()) { _timers.Remove(t); t.act(); }
            foreach (var mb in Snapshot())
            {
                if (!Runs(mb)) continue;
                if (_started.Add(mb)) Call(mb, "Start");
            }
            foreach (var mb in Snapshot()) if (Runs(mb)) Call(mb, "Update");
            foreach (var mb in Snapshot()) if (Runs(mb)) mb.StepCoroutines();
            foreach (var mb in Snapshot()) if (Runs(mb)) Call(mb, "LateUpdate");
            Object.FlushDestroyed();
            InputSystem.InputSystem.EndFrame();
        }


        internal static void After(float seconds, Action act) => _timers.Add((Time.time + seconds, act));

        private static List<MonoBehaviour> Snapshot() => _behaviours.ToList();
        private static bool Runs(MonoBehaviour mb) => !mb.Destroyed && mb.isActiveAndEnabled;

        internal static object Create(Type type)
        {
            var withPointer = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(IntPtr) }, null);
            if (withPointer != null && type.GetConstructor(Type.EmptyTypes) == null)
                return withPointer.Invoke(new object[] { Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase.NewPointer() });
            return Activator.CreateInstance(type, true);
        }

        internal static void Added(Component c)
        {
            if (c is not MonoBehaviour mb) return;
            _behaviours.Add(mb);
            if (mb.gameObject.activeInHierarchy) Wake(mb);
        }

        internal static void Removed(Component c)
        {
            if (c is not MonoBehaviour mb) return;
            if (_awake.Contains(mb) && mb.isActiveAndEnabled) Call(mb, "OnDisable");
            if (_awake.Contains(mb)) Call(mb, "OnDestroy");
            _behaviours.Remove(mb);
            _started.Remove(mb);
            _awake.Remove(mb);
        }

        internal static void Activated(GameObject go)
        {
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(false)) Wake(mb);
        }

        internal static void Deactivated(GameObject go)
        {
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (_awake.Contains(mb) && mb.enabled) { Call(mb, "OnDisable"); mb.StopAllCoroutines(); }
        }

        private static void Wake(MonoBehaviour mb)
        {
            if (_awake.Add(mb)) Call(mb, "Awake");
            if (mb.enabled && !mb.Destroyed) Call(mb, "OnEnable");
        }

        /// <summary>Calls a message method (Update, Start...) the way Unity does: by name, any access.</summary>
        internal static void Call(MonoBehaviour mb, string message)
        {
            var m = Find(mb.GetType(), message);
            if (m == null) return;
            try { m.Invoke(mb, null); }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }

        private static readonly Dictionary<(Type, string), MethodInfo> _messages = new();
        private static MethodInfo Find(Type t, string name)
        {
            if (_messages.TryGetValue((t, name), out var m)) return m;
            for (var k = t; k != null && k != typeof(MonoBehaviour) && m == null; k = k.BaseType)
                m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return _messages[(t, name)] = m;
        }
    }

    public static class Time
    {
        /// <summary>
        /// deltaTime, time, unscaledTime, frameCount and realtimeSinceStartup have public setters
        /// here, where Unity makes them read-only. realtimeSinceStartup also moves by each frame's
        /// delta in Advance rather than by wall-clock time as in Unity.
        /// </summary>
        public static float deltaTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; set; }
        public static float realtimeSinceStartup { get; set; }
        public static double realtimeSinceStartupAsDouble => realtimeSinceStartup;

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
            time += deltaTime;
            frameCount++;
        }
    }
}
