// Stand-in for the game's MasteryConfigSO (Assembly-CSharp): the mastery mode's difficulty settings,
// only the members the plug-in uses.
using System;
using UnityEngine;

public class MasteryConfigSO : ScriptableObject
{
    public MasteryConfigSO() { }
    public MasteryConfigSO(IntPtr pointer) : base(pointer) { }

    public string MasteryMapId;

    public void FillListWithSelectedAffixes(DifficultyTierType masteryTier, int dynamicLevel) { }

    public void AddBonusesToAffixBonusData(DifficultyTierType masteryTier, int dynamicLevel) { }
}
