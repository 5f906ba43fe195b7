// Stand-in for the game's PlayerProfileSelectedWeaponPerCharacter (Assembly-CSharp): each hero's
// equipped weapon, only the members the plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;

public class PlayerProfileSelectedWeaponPerCharacter : SaveVersioning
{
    public PlayerProfileSelectedWeaponPerCharacter() { }

    public List<WeaponByCharacter> WeaponPerCharacter = new List<WeaponByCharacter>();

    // The weapon id saved for the hero, or null.
    public string GetWeaponIdByCharacterId(CharactersType characterId)
    {
        foreach (var w in WeaponPerCharacter)
            if (w != null && w.CharacterId == characterId) return w.WeaponId;
        return null;
    }

    public class WeaponByCharacter : Il2CppSystem.Object
    {
        public WeaponByCharacter() { }
        public CharactersType CharacterId;
        public string WeaponId;
    }
}
