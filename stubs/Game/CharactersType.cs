// Stand-in for the game's CharactersType (Assembly-CSharp): the heroes; the members src names
// (Elementalist in the plug-in's own texts), so that two room members can play different heroes.
// Line B reads a character id of 0 as "no character" (VisualGhostFactory, LobbyPartners), so the
// heroes start at 1.

public enum CharactersType
{
    Minotaur = 1,
    Elementalist = 2,
}
