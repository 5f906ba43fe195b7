// Stand-in for the game's MainMenuState (Assembly-CSharp): the states of the main menu the plug-in
// names.
public enum MainMenuState
{
    PAUSE,
    CONTROLS,
}
