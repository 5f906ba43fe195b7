// Stand-in for the game's MapTaskCompletionStage (Assembly-CSharp): only the members the plug-in uses.

public enum MapTaskCompletionStage
{
    WAITING_PLAYER_INTERACTION,
    IN_PROGRESS,
    MISSION_DONE,
    MISSION_FAILED,
}
