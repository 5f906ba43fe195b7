// Stand-in for the game's StunnableComponentReference (Assembly-CSharp): an optional reference to a StunnableComponent, a value type.

public struct StunnableComponentReference
{
    public StunnableComponentReference(StunnableComponent reference) { Reference = reference; HasReference = reference != null; }

    public bool HasReference;
    public StunnableComponent Reference;
}
