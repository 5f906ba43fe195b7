// Stand-in for UnityEngine.SceneManagement: named scenes; loading one alone ends every object not kept
// with DontDestroyOnLoad, loading one additively adds it to the loaded scenes. An async load happens
// on the next frame. What a scene holds is the host's to make.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        internal int Handle;
        public string name { get; internal set; }
        /// <summary>The path the scene was loaded by (an Addressables key), else empty.</summary>
        public string path { get; internal set; }
        public int buildIndex { get; internal set; }
        public bool IsValid() => Handle != 0;
        public bool isLoaded => Handle != 0 && (Handle == -1 || SceneManager.IsLoaded(Handle));
        public int handle => Handle;
    }

    public static class SceneManager
    {
        private static readonly List<string> _names = new();
        private static readonly List<Scene> _loaded = new();
        private static Scene _active;

        /// <summary>The host's list of scenes, as the build settings would give them.</summary>
        public static void Register(params string[] names) { foreach (var n in names) if (!_names.Contains(n)) _names.Add(n); }
        internal static bool Exists(string name) => _names.Contains(name);
        internal static bool IsLoaded(int handle) => _loaded.Any(s => s.Handle == handle);
        internal static Scene SceneOf(GameObject go) => Resources.IsAsset(go) ? default : go.transform.root.gameObject.Persistent ? new Scene { Handle = -1, name = "DontDestroyOnLoad", buildIndex = -1, path = "" } : _active;

        public static Scene GetActiveScene() => _active;
        public static int sceneCount => _loaded.Count;
        public static Scene GetSceneAt(int index) => _loaded[index];
        public static Scene GetSceneByName(string name) => _loaded.FirstOrDefault(s => s.name == name);

        public static void LoadScene(string name) => LoadScene(name, LoadSceneMode.Single);
        public static void LoadScene(string name, LoadSceneMode mode) => Load(name, mode, "");

        /// <summary>Loads the scene on the next frame; the operation says when it is in.</summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var op = new AsyncOperation();
            EngineLoop.After(0f, () => { Load(sceneName, mode, ""); op.Finish(); });
            return op;
        }

        internal static void Load(string name, LoadSceneMode mode, string path)
        {
            Register(name);
            if (mode == LoadSceneMode.Single)
            {
                foreach (var go in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null && !g.Persistent).ToList())
                    Object.DestroyImmediate(go);
                _loaded.Clear();
            }
            var scene = new Scene { Handle = _names.IndexOf(name) + 1, name = name, buildIndex = _names.IndexOf(name), path = path ?? "" };
            _loaded.RemoveAll(s => s.Handle == scene.Handle);
            _loaded.Add(scene);
            if (mode == LoadSceneMode.Single || _active.Handle == 0) _active = scene;
        }
    }
}
