// Stand-in for the game's KillEntityInTimeQuestAction (Assembly-CSharp): only the members the plug-in
// uses.
using System;

public class KillEntityInTimeQuestAction : QuestAction
{
    public KillEntityInTimeQuestAction() { }

    public Entity EntityPrefab;
}
