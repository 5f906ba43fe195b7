// Stand-in for the game's ResourcesUtil (Assembly-CSharp): loading prefabs and taking instances of
// them, only the members the plug-in uses. It goes through the engine's Resources and Instantiate.
using System;
using UnityEngine;
using Object = UnityEngine.Object;

public static class ResourcesUtil
{
    public static T Load<T>(string path) where T : Object => Resources.Load<T>(path);

    public static void GetPrefabInstance<T>(T prefab, Vector3 position, Quaternion rotation, out T instance) where T : Object =>
        instance = prefab != null ? Object.Instantiate(prefab, position, rotation) : null;

    // Puts an instance back in the pool: the stand-in keeps no pool, the instance is only switched off.
    public static void StoreInstance<T>(T instance, bool deactivate, bool resetParent) where T : Component
    {
        if (instance != null && deactivate) instance.gameObject.SetActive(false);
    }
}
