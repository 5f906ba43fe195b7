// Stand-in for the game's CharactersType (Assembly-CSharp): the heroes, only the members the plug-in
// and the host name.

public enum CharactersType
{
    Minotaur = 1,
    Elementalist = 2,
}
