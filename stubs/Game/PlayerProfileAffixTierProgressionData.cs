// Stand-in for the game's PlayerProfileAffixTierProgressionData (Assembly-CSharp): progress on one
// affix tier of a map, only the members the plug-in uses.
using System;

public class PlayerProfileAffixTierProgressionData : Il2CppSystem.Object
{
    public PlayerProfileAffixTierProgressionData() { }

    public AffixTier Tier;
    public float Progression;
}
