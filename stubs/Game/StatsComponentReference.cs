// Stand-in for the game's StatsComponentReference (Assembly-CSharp): an optional reference to a StatsComponent, a value type.

public struct StatsComponentReference
{
    public StatsComponentReference(StatsComponent reference) { Reference = reference; HasReference = reference != null; }

    public bool HasReference;
    public StatsComponent Reference;
}
