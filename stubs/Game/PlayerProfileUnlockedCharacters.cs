// Stand-in for the game's PlayerProfileUnlockedCharacters (Assembly-CSharp): the heroes a save has
// unlocked, by string id and by enum, only the members the plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;

public class PlayerProfileUnlockedCharacters : SaveVersioning
{
    public PlayerProfileUnlockedCharacters() { }

    public List<string> UnlockedCharacterIds = new List<string>();
    public List<CharactersType> UnlockedCharacterIdsEnums = new List<CharactersType>();

    public List<CharactersType> GetAllUnlockedCharacters() => UnlockedCharacterIdsEnums;

    public List<string> GetAllUnlockedCharactersStrings() => UnlockedCharacterIds;

    public void AddUnlockedCharacter(CharactersType characterId)
    {
        if (!UnlockedCharacterIdsEnums.Contains(characterId)) UnlockedCharacterIdsEnums.Add(characterId);
    }
}
