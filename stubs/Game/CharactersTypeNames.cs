// Stand-in for the game's CharactersTypeNames (Assembly-CSharp): the string id of each hero, only the
// members the plug-in uses. The stand-in's string id is the enum's name.
using System;

public static class CharactersTypeNames
{
    public static string GetStringId(CharactersType characterId) => characterId.ToString();
}
