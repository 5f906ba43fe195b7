// Stand-in for the game's ItemDropRuntimeData (Assembly-CSharp): one possible item drop, only the
// members the plug-in uses.
using System;

public class ItemDropRuntimeData : Il2CppSystem.Object
{
    public ItemDropRuntimeData() { }

    public ItemDefinition ItemDefinition;
    public float Chance;
    public int QuantityMin;
    public int QuantityMax;
}
