// Stand-in for the game's PlayerProfileWeaponsLevel (Assembly-CSharp): only the members the plug-in
// uses.
using System;
using Il2CppSystem.Collections.Generic;

public class PlayerProfileWeaponsLevel : SaveVersioning
{
    public PlayerProfileWeaponsLevel() { }

    public List<WeaponLevelByWeaponId> WeaponsLevel = new List<WeaponLevelByWeaponId>();
}
