// Stand-in for the game's EntityByEnemyPrefabData (Assembly-CSharp): an enemy prefab with its data and tier.
using System;

public class EntityByEnemyPrefabData : Il2CppSystem.Object
{
    public EntityByEnemyPrefabData() { }
    public EntityByEnemyPrefabData(IntPtr pointer) : base(pointer) { }
    public Entity Prefab;
    public EnemyPrefabData PrefabData;
    public int Tier;
}
