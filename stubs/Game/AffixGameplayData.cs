// Stand-in for the game's AffixGameplayData (Assembly-CSharp): the affixes (curses) of the running
// match and what they add, only the members the plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;

public class AffixGameplayData : Il2CppSystem.Object
{
    public AffixGameplayData() { }

    public List<string> SelectedAffixes = new List<string>();
    public int AdditionalBossQuantity;
    public int AdditionalSimultaneousBossesAmount;
    public bool EnableEtherealBosses;
}
