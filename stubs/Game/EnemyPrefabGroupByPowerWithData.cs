// Stand-in for the game's EnemyPrefabGroupByPowerWithData (Assembly-CSharp): an elite group of a tier
// list, with its enemies' addresses and data indexes side by side, only the members the plug-in uses.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

public class EnemyPrefabGroupByPowerWithData : Il2CppSystem.Object
{
    public EnemyPrefabGroupByPowerWithData() { }

    public Il2CppStringArray PrefabAddresses;
    public Il2CppStructArray<int> PrefabDataIndex;
}
