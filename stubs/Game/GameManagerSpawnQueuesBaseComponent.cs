// Stand-in for the game's GameManagerSpawnQueuesBaseComponent (Assembly-CSharp): a queued enemy
// spawner, only the members the plug-in uses.
using System;
using UnityEngine;

public class GameManagerSpawnQueuesBaseComponent : GameManagerBaseComponent
{
    public GameManagerSpawnQueuesBaseComponent() { }
    public GameManagerSpawnQueuesBaseComponent(IntPtr pointer) : base(pointer) { }

    public int AliveUnitLimit;

    public override void OnUpdate() { }
}
