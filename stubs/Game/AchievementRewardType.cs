// Stand-in for the game's AchievementRewardType (Assembly-CSharp): the members the plug-in uses.
public enum AchievementRewardType
{
    ReplayMap,
}
