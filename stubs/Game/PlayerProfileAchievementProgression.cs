// Stand-in for the game's PlayerProfileAchievementProgression (Assembly-CSharp): only the members the
// plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;

public class PlayerProfileAchievementProgression : SaveVersioning
{
    public PlayerProfileAchievementProgression() { }

    public List<PlayerProfileAchievementProgressionData> Achievements = new List<PlayerProfileAchievementProgressionData>();

    public void RemoveAchievement(PlayerProfileAchievementProgressionData achievement) => Achievements.Remove(achievement);
}
