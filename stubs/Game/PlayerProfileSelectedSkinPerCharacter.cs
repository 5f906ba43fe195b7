// Stand-in for the game's PlayerProfileSelectedSkinPerCharacter (Assembly-CSharp): each hero's
// equipped skins, only the members the plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;

public class PlayerProfileSelectedSkinPerCharacter : SaveVersioning
{
    public PlayerProfileSelectedSkinPerCharacter() { }

    public List<SkinsByCharacter> SkinsPerCharacter = new List<SkinsByCharacter>();

    // The hero's saved character skin id, or null.
    public string GetCharacterSkinIdByCharacterId(CharactersType characterId) => Of(characterId)?.CharacterSkinId;

    // The hero's saved weapon skin id, or null.
    public string GetWeaponSkinIdByCharacterId(CharactersType characterId) => Of(characterId)?.WeaponSkinId;

    private SkinsByCharacter Of(CharactersType characterId)
    {
        foreach (var s in SkinsPerCharacter)
            if (s != null && s.CharacterId == characterId) return s;
        return null;
    }

    public class SkinsByCharacter : Il2CppSystem.Object
    {
        public SkinsByCharacter() { }
        public CharactersType CharacterId;
        public string CharacterSkinId;
        public string WeaponSkinId;
    }
}
