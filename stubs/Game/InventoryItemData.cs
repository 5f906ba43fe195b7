// Stand-in for the game's InventoryItemData (Assembly-CSharp): a count of one item, only the members
// the plug-in uses.
using System;

public class InventoryItemData : Il2CppSystem.Object
{
    public InventoryItemData() { }

    public ItemId ItemId;
    public float Quantity;
}
