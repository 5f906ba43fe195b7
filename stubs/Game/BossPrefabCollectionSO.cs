// Stand-in for the game's boss prefab collection behind Global.BossPrefabs (Assembly-CSharp): only the
// members the plug-in uses.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

public class BossPrefabCollectionSO : ScriptableObject
{
    public BossPrefabCollectionSO() { }
    public BossPrefabCollectionSO(IntPtr pointer) : base(pointer) { }

    public Il2CppReferenceArray<BossPrefabAddresses> BossPrefabs;
}
