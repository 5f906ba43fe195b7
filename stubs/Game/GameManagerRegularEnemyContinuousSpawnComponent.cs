// Stand-in for the game's GameManagerRegularEnemyContinuousSpawnComponent (Assembly-CSharp): the
// continuous spawner of regular enemies, only the members the plug-in uses.
using System;
using UnityEngine;

public class GameManagerRegularEnemyContinuousSpawnComponent : GameManagerBaseComponent
{
    public GameManagerRegularEnemyContinuousSpawnComponent() { }
    public GameManagerRegularEnemyContinuousSpawnComponent(IntPtr pointer) : base(pointer) { }

    public int MaxTargetEnemiesAlive;
    public float TargetEnemiesAliveDifficultyFactor;
    public float DelayBetweenWaves;

    public override void OnUpdate() { }
}
