// Stand-in for the game's PlayerProfileCharacterProgression (Assembly-CSharp): each hero's prestige,
// only the members the plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;

public class PlayerProfileCharacterProgression : SaveVersioning
{
    public PlayerProfileCharacterProgression() { }

    public List<PlayerProfileCharacterProgressionData> Progress = new List<PlayerProfileCharacterProgressionData>();
}
