// Stand-in for the game's achievement collection behind Global.AchievementCollection (Assembly-CSharp):
// only the members the plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

public class AchievementCollectionSO : ScriptableObject
{
    public AchievementCollectionSO() { }
    public AchievementCollectionSO(IntPtr pointer) : base(pointer) { }

    public List<AchievementDefinitionSO> Achievements = new();

    public AchievementDefinitionSO GetAchievementByRewardId(AchievementRewardType rewardType, string rewardId)
    {
        foreach (var a in Achievements)
            if (a != null && a.RewardType == rewardType && a.RewardId == rewardId) return a;
        return null;
    }

    // Completed: the profile holds the achievement with an unlock date.
    public bool GetIsAchievementCompleted(string achievementId)
    {
        var list = Global.PlayerProfile?.AchievementProgression?.Achievements;
        if (list == null) return false;
        foreach (var a in list)
            if (a != null && a.AchievementId == achievementId) return a.UnlockDateAsTicks != 0;
        return false;
    }

    public void UpdateReachAffixTierProgressionPerMapAchievements(string mapId, AffixTier affixTier, float progression,
        PlayerProfileAchievementProgression achievementProgression, PlayerProfileTrackableUnlocks trackableUnlocks) { }
}
