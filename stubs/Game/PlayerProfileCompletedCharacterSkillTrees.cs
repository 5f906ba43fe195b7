// Stand-in for the game's PlayerProfileCompletedCharacterSkillTrees (Assembly-CSharp): only the members
// the plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;

public class PlayerProfileCompletedCharacterSkillTrees : SaveVersioning
{
    public PlayerProfileCompletedCharacterSkillTrees() { }

    public List<CharactersType> Characters = new List<CharactersType>();
}
