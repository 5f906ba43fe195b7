// Stand-in for the game's AnimatorComponentReference (Assembly-CSharp): an optional reference to a AnimatorComponent, a value type.

public struct AnimatorComponentReference
{
    public AnimatorComponentReference(AnimatorComponent reference) { Reference = reference; HasReference = reference != null; }

    public bool HasReference;
    public AnimatorComponent Reference;
}
