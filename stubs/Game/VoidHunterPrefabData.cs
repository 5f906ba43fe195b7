// Stand-in for one void hunter of the game's collection (Assembly-CSharp): only the members the
// plug-in uses.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

public class VoidHunterPrefabData : Il2CppSystem.Object
{
    public VoidHunterPrefabData() { }

    public bool Active;
    public Il2CppStringArray PrefabAddresses;
}
