// Stand-in for the game's PlayerProfileCurrencies (Assembly-CSharp): currency counts (a save file, and
// the value of loot), only the members the plug-in uses.
using System;

public class PlayerProfileCurrencies : SaveVersioning
{
    public PlayerProfileCurrencies() { }

    public int MinorSoulstones;
    public int CorruptedSoulstones;
    public int VileSoulstones;
    public int WickedSoulstones;
    public int HatefulSoulstones;
    public int RogueSoulstones;
}
