// Stand-in for the game's MapDefinition (Assembly-CSharp): one map of the map collection, only the
// members the plug-in uses.
using System;

public class MapDefinition : Il2CppSystem.Object
{
    public MapDefinition() { }

    public string MapId;
}
