// Stand-in for one tier of the game's affix collection (Assembly-CSharp): the tier and its affix ids.
using System;
using Il2CppSystem.Collections.Generic;

public class AffixTierData : Il2CppSystem.Object
{
    public AffixTierData() { }

    public AffixTier Tier;
    public List<string> Affixes = new();
}
