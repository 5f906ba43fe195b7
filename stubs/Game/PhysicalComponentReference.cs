// Stand-in for the game's PhysicalComponentReference (Assembly-CSharp): an optional reference to a PhysicalComponent, a value type.

public struct PhysicalComponentReference
{
    public PhysicalComponentReference(PhysicalComponent reference) { Reference = reference; HasReference = reference != null; }

    public bool HasReference;
    public PhysicalComponent Reference;
}
