// Stand-in for the game's CharacterLayerComponentReference (Assembly-CSharp): an optional reference to a CharacterLayerComponent, a value type.

public struct CharacterLayerComponentReference
{
    public CharacterLayerComponentReference(CharacterLayerComponent reference) { Reference = reference; HasReference = reference != null; }

    public bool HasReference;
    public CharacterLayerComponent Reference;
}
