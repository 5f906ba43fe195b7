// Stand-in for the game's enemy prefab collection behind Global.EnemyPrefabs (Assembly-CSharp): only
// the members the plug-in uses.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

public class EnemyPrefabCollectionSO : ScriptableObject
{
    public EnemyPrefabCollectionSO() { }
    public EnemyPrefabCollectionSO(IntPtr pointer) : base(pointer) { }

    public Il2CppReferenceArray<EnemyPrefabDataSO> PrefabDatas;
}
