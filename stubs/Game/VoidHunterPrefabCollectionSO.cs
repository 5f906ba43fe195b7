// Stand-in for the game's void hunter collection behind Global.VoidHunterPrefabs (Assembly-CSharp):
// only the members the plug-in uses.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

public class VoidHunterPrefabCollectionSO : ScriptableObject
{
    public VoidHunterPrefabCollectionSO() { }
    public VoidHunterPrefabCollectionSO(IntPtr pointer) : base(pointer) { }

    public Il2CppReferenceArray<VoidHunterPrefabData> VoidHunterPrefabs;
}
