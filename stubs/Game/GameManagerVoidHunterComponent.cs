// Stand-in for the game's GameManagerVoidHunterComponent (Assembly-CSharp): the spawner of void
// hunters, only the members the plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

public class GameManagerVoidHunterComponent : GameManagerBaseComponent
{
    public GameManagerVoidHunterComponent() { }
    public GameManagerVoidHunterComponent(IntPtr pointer) : base(pointer) { }

    public List<Entity> _possibleVoidHunters;
    public AffixGameplayData _affixGameplayData;

    public void SpawnVoidHunter() { }
}
