// Stand-in for the game's weapon collection behind Global.WeaponCollection (Assembly-CSharp): only the
// members the plug-in uses. It holds each hero's weapons, the first one being the hero's default.
using System;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

public class WeaponCollectionSO : ScriptableObject
{
    public WeaponCollectionSO() { }
    public WeaponCollectionSO(IntPtr pointer) : base(pointer) { }

    public Dictionary<CharactersType, List<WeaponDefinition>> WeaponsByCharacter = new();

    public bool TryGetWeaponDefinitionById(string weaponId, ref WeaponDefinition weaponDefinition, ref CharactersType characterId)
    {
        foreach (var kv in WeaponsByCharacter)
            foreach (var w in kv.Value)
                if (w != null && w.WeaponId == weaponId) { weaponDefinition = w; characterId = kv.Key; return true; }
        return false;
    }

    public WeaponDefinition GetDefaultWeaponDefinitionByCharacterId(CharactersType characterId) =>
        WeaponsByCharacter.TryGetValue(characterId, out var list) && list.Count > 0 ? list[0] : null;
}
