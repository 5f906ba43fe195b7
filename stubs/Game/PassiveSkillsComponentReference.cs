// Stand-in for the game's PassiveSkillsComponentReference (Assembly-CSharp): an optional reference to a PassiveSkillsComponent, a value type.

public struct PassiveSkillsComponentReference
{
    public PassiveSkillsComponentReference(PassiveSkillsComponent reference) { Reference = reference; HasReference = reference != null; }

    public bool HasReference;
    public PassiveSkillsComponent Reference;
}
