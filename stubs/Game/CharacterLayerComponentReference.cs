// Stand-in for the game's CharacterLayerComponentReference (Assembly-CSharp): an optional reference to a CharacterLayerComponent, a value type.

public struct CharacterLayerComponentReference
{
    public bool HasReference;
    public CharacterLayerComponent Reference;
}
