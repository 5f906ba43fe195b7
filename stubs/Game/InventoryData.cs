// Stand-in for the game's InventoryData (Assembly-CSharp): what a hero carries in a match, only the
// members the plug-in uses.
using System;

// Serialized with the inventory component: a copy of a hero has data of its own.
[Serializable]
public class InventoryData : Il2CppSystem.Object
{
    public InventoryData() { }

    public float MinorSoulstones;
    public int CorruptedSoulstones;
    public int VileSoulstones;
    public int WickedSoulstones;
    public int HatefulSoulstones;
    public int RogueSoulstones;
    public float Prestige;
    public int CrusadeMapKeyFragments;
    public int DeathGuards;
    public int Rerolls;
    public int Banishes;
    public int Locks;
    public int PowerUpSlotChange;
    public Il2CppSystem.Collections.Generic.List<InventoryItemData> Items = new Il2CppSystem.Collections.Generic.List<InventoryItemData>();
}
