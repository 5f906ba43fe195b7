// Stand-in for the game's AchievementDestroyObjectsWithCurseIntensitySO (Assembly-CSharp): an
// achievement for destroying objects at a curse intensity, only the members the plug-in uses.
using System;
using UnityEngine;

public class AchievementDestroyObjectsWithCurseIntensitySO : ScriptableObject
{
    public AchievementDestroyObjectsWithCurseIntensitySO() { }
    public AchievementDestroyObjectsWithCurseIntensitySO(IntPtr pointer) : base(pointer) { }

    public string Id;
    public string ObjectName;
    public int ObjectQuantity;
    public float MinCurseIntensity;
    public string RewardType;
    public string RewardId;
}
