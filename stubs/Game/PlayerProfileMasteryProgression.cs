// Stand-in for the game's PlayerProfileMasteryProgression (Assembly-CSharp): only the members the
// plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;

public class PlayerProfileMasteryProgression : SaveVersioning
{
    public PlayerProfileMasteryProgression() { }

    public List<PlayerProfileCharacterMasteryData> Progress = new List<PlayerProfileCharacterMasteryData>();
}
