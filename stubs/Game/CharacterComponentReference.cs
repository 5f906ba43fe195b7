// Stand-in for the game's CharacterComponentReference (Assembly-CSharp): an optional reference to a ModifiedCharacter, a value type.

public struct CharacterComponentReference
{
    public CharacterComponentReference(ECM2.Characters.ModifiedCharacter reference) { Reference = reference; HasReference = reference != null; }

    public bool HasReference;
    public ECM2.Characters.ModifiedCharacter Reference;
}
