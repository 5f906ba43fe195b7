// Stand-in for the game's CrusadeConfigSO (Assembly-CSharp): the crusade's difficulty settings, only
// the members the plug-in uses.
using System;
using UnityEngine;

public class CrusadeConfigSO : ScriptableObject
{
    public CrusadeConfigSO() { }
    public CrusadeConfigSO(IntPtr pointer) : base(pointer) { }

    public void SetAffixDifficultyStats(SigilDifficultyTierType difficultyTier, int dynamicEndlessLevel) { }

    public void AddBonusesToAffixBonusData(SigilDifficultyTierType difficultyTier, int dynamicLevel) { }
}
