// Stand-in for the game's GrantDestroyObjectAchievementQuestlineReward (Assembly-CSharp): a questline
// reward that counts kills toward an achievement, only the members the plug-in uses.
using System;

public class GrantDestroyObjectAchievementQuestlineReward : QuestlineReward
{
    public GrantDestroyObjectAchievementQuestlineReward() { }

    public string EliminatedEntityName;
    public int EliminatedAmount;
}
