// Stand-in for the game's MinimapScreenPosition (Assembly-CSharp): where the minimap shows, with the
// members the plug-in names.
public enum MinimapScreenPosition
{
    TopLeft,
    Corner,
    BigScreen,
}
