// Stand-in for the game's HealthComponentReference (Assembly-CSharp): an optional reference to a HealthComponent, a value type.

public struct HealthComponentReference
{
    public HealthComponentReference(HealthComponent reference) { Reference = reference; HasReference = reference != null; }

    public bool HasReference;
    public HealthComponent Reference;
}
