// Stand-in for the game's MapCollectionSO (Assembly-CSharp): the game's list of maps, only the
// members the plug-in uses. Maps holds what the caller put in.
using System;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

public class MapCollectionSO : ScriptableObject
{
    public MapCollectionSO() { }
    public MapCollectionSO(IntPtr pointer) : base(pointer) { }

    public List<MapDefinition> Maps = new List<MapDefinition>();

    public MapDefinition GetMapById(string mapId)
    {
        foreach (var m in Maps) if (m != null && m.MapId == mapId) return m;
        return null;
    }

    // The draw is the first map that isn't the excluded one (no randomness here).
    public MapDefinition GetRandomMapExcluding(string excludedMapId)
    {
        foreach (var m in Maps) if (m != null && m.MapId != excludedMapId) return m;
        return null;
    }
}
