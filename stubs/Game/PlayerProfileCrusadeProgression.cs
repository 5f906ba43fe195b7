// Stand-in for the game's PlayerProfileCrusadeProgression (Assembly-CSharp): only the members the
// plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;

public class PlayerProfileCrusadeProgression : SaveVersioning
{
    public PlayerProfileCrusadeProgression() { }

    public List<PlayerProfileCharacterCrusadeData> Progress = new List<PlayerProfileCharacterCrusadeData>();
    public SigilDifficultyTierType OverallMaxTier;
    public int OverallMaxDynamicLevel;
}
