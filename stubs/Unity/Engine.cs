// Stand-in for UnityEngine's Application, Debug, Resources and AsyncOperation: Debug writes to the
// console; Resources searches the live objects (assets included) and loads what the host put under
// a path; an async load is done on the next frame.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public static class Application
    {
        public static bool runInBackground { get; set; }
        public static bool isFocused { get; set; } = true;
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "unity-persistent");
        public static bool QuitRequested { get; private set; }
        public static void Quit() => QuitRequested = true;
        public static bool CanStreamedLevelBeLoaded(string sceneName) => SceneManagement.SceneManager.Exists(sceneName);
    }

    public static class Debug
    {
        public static void LogException(Exception ex) => Console.Error.WriteLine("Exception: " + ex);
    }

    public static class Resources
    {
        // What the host put in the project's Resources folders, by path.
        private static readonly Dictionary<string, Object> _assets = new();

        /// <summary>Puts an asset at a path (the host's side: what a Resources folder holds).</summary>
        public static void Add(string path, Object asset) => _assets[path] = asset;

        public static T Load<T>(string path) where T : Object => _assets.TryGetValue(path, out var o) ? Pick<T>(o) : null;

        /// <summary>Whether the object is (part of) an asset put here: an asset belongs to no scene.</summary>
        internal static bool IsAsset(GameObject go)
        {
            for (var t = go.transform; t != null; t = t.parent)
                if (_assets.Values.Any(o => ReferenceEquals(o, t.gameObject) || o is Component c && ReferenceEquals(c.gameObject, t.gameObject))) return true;
            return false;
        }

        /// <summary>Every asset directly or deeper under the folder that is (or has) a T.</summary>
        public static Il2CppArrayBase<T> LoadAll<T>(string path) where T : Object =>
            new Il2CppReferenceArray<T>(_assets.Where(kv => kv.Key == path || kv.Key.StartsWith(path.TrimEnd('/') + "/"))
                .Select(kv => Pick<T>(kv.Value)).Where(o => o != null).ToArray());

        public static ResourceRequest LoadAsync<T>(string path) where T : Object
        {
            var r = new ResourceRequest();
            EngineLoop.After(0f, () => { r.asset = Load<T>(path); r.Finish(); });
            return r;
        }

        // A prefab is a GameObject; asking for one of its components gives that component.
        private static T Pick<T>(Object o) where T : Object =>
            o as T ?? (o is GameObject go && typeof(Component).IsAssignableFrom(typeof(T)) ? (T)(object)go.GetComponent(typeof(T)) : null);

        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type) =>
            new(Object.Live.Where(o => !o.Destroyed && type.Managed.IsInstanceOfType(o)).ToArray());
        public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object =>
            new Il2CppReferenceArray<T>(Object.Live.OfType<T>().Where(o => !o.Destroyed).ToArray());
    }
}

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; private set; }
        internal void Finish() => isDone = true;
        internal override bool KeepWaiting() => !isDone;
    }

    public class ResourceRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }
}
