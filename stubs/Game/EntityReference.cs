// Stand-in for the game's EntityReference (Assembly-CSharp): an optional reference to a Entity, a value type.

public struct EntityReference
{
    public EntityReference(Entity reference) { Reference = reference; HasReference = reference != null; }

    public bool HasReference;
    public Entity Reference;
}
