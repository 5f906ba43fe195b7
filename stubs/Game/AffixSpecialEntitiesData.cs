// Stand-in for the type of GameManagerAffixSpecialEntitiesComponent._affix (Assembly-CSharp): the
// special entities an affix brings, by resource address, only the members the plug-in uses.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

public class AffixSpecialEntitiesData : Il2CppSystem.Object
{
    public AffixSpecialEntitiesData() { }

    public Il2CppStringArray Addresses;
}
