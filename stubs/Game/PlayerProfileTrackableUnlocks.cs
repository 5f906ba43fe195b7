// Stand-in for the game's PlayerProfileTrackableUnlocks (Assembly-CSharp): the ids shown with a 'new'
// badge, only the members the plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;

public class PlayerProfileTrackableUnlocks : SaveVersioning
{
    public PlayerProfileTrackableUnlocks() { }

    public List<string> NewMaps = new List<string>();
    public List<string> NewCharacters = new List<string>();
    public List<string> NewCraftables = new List<string>();
    public List<string> NewRunes = new List<string>();
    public List<string> NewAchievements = new List<string>();
}
