// Stand-in for the game's AbnormalStatusComponentReference (Assembly-CSharp): an optional reference to a AbnormalStatusComponent, a value type.

public struct AbnormalStatusComponentReference
{
    public AbnormalStatusComponentReference(AbnormalStatusComponent reference) { Reference = reference; HasReference = reference != null; }

    public bool HasReference;
    public AbnormalStatusComponent Reference;
}
