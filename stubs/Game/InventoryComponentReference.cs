// Stand-in for the game's InventoryComponentReference (Assembly-CSharp): an optional reference to a InventoryComponent, a value type.

public struct InventoryComponentReference
{
    public InventoryComponentReference(InventoryComponent reference) { Reference = reference; HasReference = reference != null; }

    public bool HasReference;
    public InventoryComponent Reference;
}
