// Stand-in for the game's CharactersType (Assembly-CSharp): the heroes; the members src names
// (Elementalist in the plug-in's own texts), so that two room members can play different heroes.

public enum CharactersType
{
    Minotaur,
    Elementalist,
}
