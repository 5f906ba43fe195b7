// Stand-in for the game's MatchResult (Assembly-CSharp): only the members the plug-in uses.

public enum MatchResult
{
    Victory,
}
