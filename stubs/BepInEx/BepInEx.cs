// Stand-in for BepInEx (the IL2CPP plug-in loader): the plug-in base class, its attribute, the log
// source (each line goes to the console) and the paths. The host program plays the loader's part.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>The loader's folder; the host sets it (default: BepInEx under the working folder).</summary>
        public static string BepInExRootPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        /// <summary>Every line written, for a host that wants to read the log back.</summary>
        public static event Action<string> LineWritten;

        private void Write(string level, object data)
        {
            var line = $"[{level,-7}:{SourceName,10}] {data}";
            Console.WriteLine(line);
            LineWritten?.Invoke(line);
        }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);
        public void LogMessage(object data) => Write("Message", data);
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Log = new ManualLogSource(info?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (info?.GUID ?? GetType().Name) + ".cfg"), true);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }
        public abstract void Load();
        public virtual bool Unload() => false;

        public T AddComponent<T>() where T : Il2CppSystem.Object
        {
            var go = new GameObject(typeof(T).FullName);
            UnityEngine.Object.DontDestroyOnLoad(go);
            return (T)(object)go.AddComponent(typeof(T));
        }
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    public static class MonoBehaviourExtensions
    {
        /// <summary>Runs a managed iterator as a coroutine, the way BepInEx wraps it for IL2CPP.</summary>
        public static Coroutine StartCoroutine(this MonoBehaviour self, System.Collections.IEnumerator routine) =>
            self.StartCoroutine(new ManagedRoutine(routine));

        private sealed class ManagedRoutine : Il2CppSystem.Object, Il2CppSystem.Collections.IEnumerator
        {
            private readonly System.Collections.IEnumerator _inner;
            public ManagedRoutine(System.Collections.IEnumerator inner) { _inner = inner; }
            public bool MoveNext() => _inner.MoveNext();
            public Il2CppSystem.Object Current => _inner.Current switch
            {
                Il2CppSystem.Object o => o,
                System.Collections.IEnumerator e => new ManagedRoutine(e),
                _ => null,
            };
            public void Reset() => _inner.Reset();
        }
    }
}

namespace BepInEx.Core.Logging.Interpolation
{
    // The namespace of BepInEx's interpolated-string log handlers; the plug-in imports it and logs
    // through the plain ManualLogSource overloads.
    [System.Runtime.CompilerServices.InterpolatedStringHandler]
    public ref struct BepInExLogInterpolatedStringHandler
    {
        private System.Text.StringBuilder _sb;
        public BepInExLogInterpolatedStringHandler(int literalLength, int formattedCount) { _sb = new System.Text.StringBuilder(literalLength); }
        public void AppendLiteral(string s) => _sb.Append(s);
        public void AppendFormatted<T>(T value) => _sb.Append(value);
        public override string ToString() => _sb.ToString();
    }
}
