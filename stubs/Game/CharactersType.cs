// Stand-in for the game's CharactersType (Assembly-CSharp): the heroes; only the members src names.

public enum CharactersType
{
    Minotaur,
}
