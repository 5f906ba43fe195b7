// Stand-in for the game's PlayerProfileInventory (Assembly-CSharp): the materials a save holds, only
// the members the plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;

public class PlayerProfileInventory : SaveVersioning
{
    public PlayerProfileInventory() { }

    public List<InventoryItemData> Items = new List<InventoryItemData>();
}
