// Stand-in for the game's PlayerProfileUnlockedWeapons (Assembly-CSharp): only the members the plug-in
// uses.
using System;
using Il2CppSystem.Collections.Generic;

public class PlayerProfileUnlockedWeapons : SaveVersioning
{
    public PlayerProfileUnlockedWeapons() { }

    public List<string> UnlockedWeaponIds = new List<string>();
}
