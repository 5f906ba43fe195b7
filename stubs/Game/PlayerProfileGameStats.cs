// Stand-in for the game's PlayerProfileGameStats (Assembly-CSharp): a save's lifetime counters and
// record matches, only the members the plug-in uses.
using System;

public class PlayerProfileGameStats : SaveVersioning
{
    public PlayerProfileGameStats() { }

    public int TotalEnemiesKilled;
    public int TotalElitesKilled;
    public int TotalBossesKilled;
    public int TotalEnemiesThrownIntoTheVoid;
    public MatchHistoryData HighestAffixLevelMatch;
    public MatchHistoryData HighestEndlessLevelMatch;
    public MatchHistoryData HighestBossRushLevelMatch;
    public MatchHistoryData FastestMatch;
    public MatchHistoryData FastestMatchMastery;
    public MatchHistoryData HighestMasteryTierAndDynamicLevel;
    public MatchHistoryData FastestMatchCrusade;
    public MatchHistoryData HighestCrusadeTierAndDynamicLevel;

    // One recorded match.
    public class MatchHistoryData : Il2CppSystem.Object
    {
        public MatchHistoryData() { }
    }
}
