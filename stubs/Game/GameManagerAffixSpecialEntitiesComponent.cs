// Stand-in for the game's GameManagerAffixSpecialEntitiesComponent (Assembly-CSharp): the spawner of
// an affix's special entities, only the members the plug-in uses.
using System;
using UnityEngine;

public class GameManagerAffixSpecialEntitiesComponent : GameManagerBaseComponent
{
    public GameManagerAffixSpecialEntitiesComponent() { }
    public GameManagerAffixSpecialEntitiesComponent(IntPtr pointer) : base(pointer) { }

    public AffixSpecialEntitiesData _affix;
}
