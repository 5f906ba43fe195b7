// Stand-in for the game's InGameCollectableSoulDetails (Assembly-CSharp): a soul lying on the map,
// only the members the plug-in uses.
using System;

public class InGameCollectableSoulDetails : Il2CppSystem.Object
{
    public InGameCollectableSoulDetails() { }

    public CollectableObject Soul;
}
