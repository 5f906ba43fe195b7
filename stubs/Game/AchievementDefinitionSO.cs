// Stand-in for an achievement of the game's achievement collection (Assembly-CSharp): only the members
// the plug-in uses.
using System;
using UnityEngine;

public class AchievementDefinitionSO : ScriptableObject
{
    public AchievementDefinitionSO() { }
    public AchievementDefinitionSO(IntPtr pointer) : base(pointer) { }

    public string Id;
    public AchievementRewardType RewardType;
    public string RewardId;
}
