// Stand-in for the game's PlayerProfileAchievementProgressionData (Assembly-CSharp): progress on one
// achievement, only the members the plug-in uses.
using System;

public class PlayerProfileAchievementProgressionData : Il2CppSystem.Object
{
    public PlayerProfileAchievementProgressionData() { }

    public string AchievementId;
    public float Progression;
    // 0 while the achievement is not unlocked.
    public long UnlockDateAsTicks;
}
