// Stand-in for the game's QuestState (Assembly-CSharp): only the members the plug-in uses.

public enum QuestState
{
    STARTED,
}
