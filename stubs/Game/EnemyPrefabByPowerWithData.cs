// Stand-in for the game's EnemyPrefabByPowerWithData (Assembly-CSharp): one enemy of a tier list, by
// its resource address, only the members the plug-in uses. Prefab reads the cached prefab.
using System;

public class EnemyPrefabByPowerWithData : Il2CppSystem.Object
{
    public EnemyPrefabByPowerWithData() { }

    public string PrefabAddress;
    public int PrefabDataIndex;
    public Entity _prefab;

    public Entity Prefab { get => _prefab; set => _prefab = value; }
}
