// Stand-in for the game's PlayerProfileResourcesStates (Assembly-CSharp): each hero's resource
// switches, only the members the plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;

public class PlayerProfileResourcesStates : SaveVersioning
{
    public PlayerProfileResourcesStates() { }

    public List<PlayerResourcesStates> PlayerResourcesStates = new List<PlayerResourcesStates>();

    // The hero's switches, or null.
    public PlayerResourcesStates GetPlayerResourcesState(CharactersType characterId)
    {
        foreach (var s in PlayerResourcesStates)
            if (s != null && s.CharacterId == characterId) return s;
        return null;
    }
}
