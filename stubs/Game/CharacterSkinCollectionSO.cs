// Stand-in for the game's skin collection behind Global.CharacterSkinCollection (Assembly-CSharp): only
// the members the plug-in uses. It holds each hero's skins, the first one being the hero's default.
using System;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

public class CharacterSkinCollectionSO : ScriptableObject
{
    public CharacterSkinCollectionSO() { }
    public CharacterSkinCollectionSO(IntPtr pointer) : base(pointer) { }

    public Dictionary<CharactersType, List<CharacterSkinData>> SkinsByCharacter = new();

    public bool TryGetCharacterSkinById(string skinId, ref CharacterSkinData characterSkin, ref CharactersType characterId)
    {
        foreach (var kv in SkinsByCharacter)
            foreach (var s in kv.Value)
                if (s != null && s.CharacterSkinID == skinId) { characterSkin = s; characterId = kv.Key; return true; }
        return false;
    }

    public CharacterSkinData GetSkinById(string skinId)
    {
        CharacterSkinData skin = null;
        CharactersType character = default;
        return TryGetCharacterSkinById(skinId, ref skin, ref character) ? skin : null;
    }

    public CharacterSkinData GetDefaultCharacterSkinByCharacterId(CharactersType characterId) =>
        SkinsByCharacter.TryGetValue(characterId, out var list) && list.Count > 0 ? list[0] : null;
}
