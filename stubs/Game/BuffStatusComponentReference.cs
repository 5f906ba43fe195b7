// Stand-in for the game's BuffStatusComponentReference (Assembly-CSharp): an optional reference to a BuffStatusComponent, a value type.

public struct BuffStatusComponentReference
{
    public BuffStatusComponentReference(BuffStatusComponent reference) { Reference = reference; HasReference = reference != null; }

    public bool HasReference;
    public BuffStatusComponent Reference;
}
