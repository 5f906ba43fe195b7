// Stand-in for the game's CrusadeData (Assembly-CSharp): the run data of a crusade, only the members
// the plug-in uses.
using System;

public class CrusadeData : EndlessData
{
    public CrusadeData() { }

    public int CurrentLevel;
    public int CurrentTitanBloodAmount;
    public SigilDifficultyTierType DifficultyTier;
    public int DynamicEndlessLevel;
    public bool HasKilledFinalBoss;
    public bool HasUsedPrimordialPortal;
}
