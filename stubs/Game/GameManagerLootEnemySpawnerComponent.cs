// Stand-in for the game's GameManagerLootEnemySpawnerComponent (Assembly-CSharp): the spawner of loot
// enemies, only the members the plug-in uses.
using System;
using UnityEngine;

public class GameManagerLootEnemySpawnerComponent : GameManagerBaseComponent
{
    public GameManagerLootEnemySpawnerComponent() { }
    public GameManagerLootEnemySpawnerComponent(IntPtr pointer) : base(pointer) { }

    public string _prefabAddress;

    public override void OnUpdate() { }
}
