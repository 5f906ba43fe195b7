// Stand-in for the game's PlayerProfileGameStatsMatchHistory (Assembly-CSharp): a save's played matches,
// only the members the plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;

public class PlayerProfileGameStatsMatchHistory : SaveVersioning
{
    public PlayerProfileGameStatsMatchHistory() { }

    public List<PlayerProfileGameStats.MatchHistoryData> MatchesHistoryData = new List<PlayerProfileGameStats.MatchHistoryData>();
    public List<PlayerProfileGameStats.MatchHistoryData> MasteryMatchesHistoryData = new List<PlayerProfileGameStats.MatchHistoryData>();
    public List<PlayerProfileGameStats.MatchHistoryData> CrusadeMatchesHistoryData = new List<PlayerProfileGameStats.MatchHistoryData>();
}
