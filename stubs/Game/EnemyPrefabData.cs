// Stand-in for the game's EnemyPrefabData (Assembly-CSharp): the data of one enemy kind, only the
// members the plug-in uses.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

public class EnemyPrefabData : Il2CppSystem.Object
{
    public EnemyPrefabData() { }

    public int Type;
    public bool IsElite;
    public bool IsEndless;
    public Il2CppReferenceArray<Il2CppSystem.Object> DataPerTier;
}
