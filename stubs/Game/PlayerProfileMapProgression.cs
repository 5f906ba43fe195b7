// Stand-in for the game's PlayerProfileMapProgression (Assembly-CSharp): a save's progress per map,
// only the members the plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;

public class PlayerProfileMapProgression : SaveVersioning
{
    public PlayerProfileMapProgression() { }

    public List<PlayerProfileMapProgressionData> MapProgression = new List<PlayerProfileMapProgressionData>();

    public bool TryGetMapProgressionById(string mapId, out PlayerProfileMapProgressionData data)
    {
        foreach (var m in MapProgression)
            if (m != null && m.MapId == mapId) { data = m; return true; }
        data = null;
        return false;
    }
}
