// Stand-in for the game's PlayerProfileCharacterMasteryData (Assembly-CSharp): one hero's mastery
// tier, only the members the plug-in uses.
using System;

public class PlayerProfileCharacterMasteryData : Il2CppSystem.Object
{
    public PlayerProfileCharacterMasteryData() { }

    public string CharacterId;
    public DifficultyTierType CharacterMasteryDifficultyTier;
    public int CharacterMasteryDynamicLevel;
}
