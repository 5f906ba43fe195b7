// Stand-in for the game's GameManagerPillarsOfDespairComponent (Assembly-CSharp): the spawner of
// despair pillars, only the members the plug-in uses.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

public class GameManagerPillarsOfDespairComponent : GameManagerBaseComponent
{
    public GameManagerPillarsOfDespairComponent() { }
    public GameManagerPillarsOfDespairComponent(IntPtr pointer) : base(pointer) { }

    public Il2CppReferenceArray<GameObject> _pillarPrefabs;

    public void SpawnPillar(int tier, int amount, Vector3 position) { }
}
