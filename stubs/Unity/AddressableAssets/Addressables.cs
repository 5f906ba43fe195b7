// Stand-in for the Addressables package (UnityEngine.AddressableAssets): a scene loaded by its
// address is the registered scene named by the address's last part ("_Scenes/Arena" loads "Arena"),
// on the next frame, as SceneManager.LoadSceneAsync does.
using UnityEngine.SceneManagement;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        public static AsyncOperation LoadSceneAsync(string key, LoadSceneMode loadMode = LoadSceneMode.Single)
        {
            var op = new AsyncOperation();
            string name = key.Substring(key.LastIndexOf('/') + 1);
            if (name.EndsWith(".unity")) name = name.Substring(0, name.Length - ".unity".Length);
            EngineLoop.After(0f, () => { SceneManager.Load(name, loadMode, key); op.Finish(); });
            return op;
        }
    }
}
