// Stand-in for the game's PlayerProfileMapProgressionData (Assembly-CSharp): a save's progress on one
// map, only the members the plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;

public class PlayerProfileMapProgressionData : Il2CppSystem.Object
{
    public PlayerProfileMapProgressionData() { }

    public string MapId;
    public float NormalModeCompleteness;
    public List<string> CompletedAffixes = new List<string>();
    public List<string> SelectedAffixes = new List<string>();
    public bool AffixesDisabled;
    public List<PlayerProfileAffixTierProgressionData> AffixTierProgression = new List<PlayerProfileAffixTierProgressionData>();
}
