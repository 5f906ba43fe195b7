// Stand-in for the game's GameManagerMineralSpawnComponent (Assembly-CSharp): the spawner of
// minerals, only the members the plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

public class GameManagerMineralSpawnComponent : GameManagerBaseComponent
{
    public GameManagerMineralSpawnComponent() { }
    public GameManagerMineralSpawnComponent(IntPtr pointer) : base(pointer) { }

    public List<GameObject> _mineralPrefabReferences;

    public void SpawnMineral(int tier) { }
}
