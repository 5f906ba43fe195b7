// Stand-in for the game's TeamComponentReference (Assembly-CSharp): an optional reference to a TeamComponent, a value type.

public struct TeamComponentReference
{
    public TeamComponentReference(TeamComponent reference) { Reference = reference; HasReference = reference != null; }

    public bool HasReference;
    public TeamComponent Reference;
}
