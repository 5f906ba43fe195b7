// Stand-in for the game's hero collection behind Global.CharacterCollection (Assembly-CSharp): only the
// members the plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

public class CharacterCollectionSO : ScriptableObject
{
    public CharacterCollectionSO() { }
    public CharacterCollectionSO(IntPtr pointer) : base(pointer) { }

    public List<CharacterDefinition> Characters = new();

    public CharacterDefinition GetCharacterDefinitionById(CharactersType characterId)
    {
        foreach (var c in Characters)
            if (c != null && c.CharacterId == characterId) return c;
        return null;
    }
}
