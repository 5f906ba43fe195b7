// Stand-in for BepInEx (the IL2CPP plug-in loader): the plug-in base class, its attribute, the log
// source (each line goes to the console) and the paths. The host program plays the loader's part.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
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
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    // The namespace of BepInEx's IL2CPP helpers; the plug-in imports it but calls none of them.
    public static class MonoBehaviourExtensions
    {
    }
}

namespace BepInEx.Core.Logging.Interpolation
{
    // The namespace of BepInEx's interpolated-string log handlers; the plug-in imports it and logs
    // through the plain ManualLogSource overloads.
    [System.Runtime.CompilerServices.InterpolatedStringHandler]
    public ref struct BepInExLogInterpolatedStringHandler
    {
    }
}
