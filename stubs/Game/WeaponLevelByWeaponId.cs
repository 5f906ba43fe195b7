// Stand-in for the game's WeaponLevelByWeaponId (Assembly-CSharp): only the members the plug-in uses.
using System;

public class WeaponLevelByWeaponId : Il2CppSystem.Object
{
    public WeaponLevelByWeaponId() { }

    public string WeaponId;
    public int WeaponLevel;
}
