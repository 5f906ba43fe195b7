// Stand-in for the game's RagdollComponentReference (Assembly-CSharp): an optional reference to a RagdollComponent, a value type.

public struct RagdollComponentReference
{
    public RagdollComponentReference(RagdollComponent reference) { Reference = reference; HasReference = reference != null; }

    public bool HasReference;
    public RagdollComponent Reference;
}
