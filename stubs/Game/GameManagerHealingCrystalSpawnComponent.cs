// Stand-in for the game's GameManagerHealingCrystalSpawnComponent (Assembly-CSharp): the spawner of
// healing crystals, only the members the plug-in uses.
using System;
using UnityEngine;

public class GameManagerHealingCrystalSpawnComponent : GameManagerBaseComponent
{
    public GameManagerHealingCrystalSpawnComponent() { }
    public GameManagerHealingCrystalSpawnComponent(IntPtr pointer) : base(pointer) { }

    public static string PrefabPath;
}
