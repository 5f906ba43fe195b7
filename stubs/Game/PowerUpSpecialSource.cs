// Stand-in for the game's PowerUpSpecialSource (Assembly-CSharp): only the members the plug-in uses.

public enum PowerUpSpecialSource
{
    Levelup,
    Cathedral,
}
