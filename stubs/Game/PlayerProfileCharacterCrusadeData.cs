// Stand-in for the game's PlayerProfileCharacterCrusadeData (Assembly-CSharp): one hero's crusade tier,
// only the members the plug-in uses.
using System;

public class PlayerProfileCharacterCrusadeData : Il2CppSystem.Object
{
    public PlayerProfileCharacterCrusadeData() { }

    public string CharacterId;
    public SigilDifficultyTierType DifficultyTier;
    public int DynamicLevel;
}
