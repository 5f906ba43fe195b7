// Stand-in for the game's GameStatsHealthType (Assembly-CSharp): only the members the plug-in uses.

public enum GameStatsHealthType
{
    None,
    Boss,
    Champion,
    PlayerLifeTotalHealthFromAllSources,
}
