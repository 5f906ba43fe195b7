// Stand-in for one boss of the game's boss prefab collection (Assembly-CSharp): its prefab addresses.
using System;
using Il2CppSystem.Collections.Generic;

public class BossPrefabAddresses : Il2CppSystem.Object
{
    public BossPrefabAddresses() { }

    public List<string> Addresses = new();
}
