// Stand-in for the type of GameManagerUtil.MatchStats (Assembly-CSharp): the running match's record,
// only the members the plug-in uses.
using System;

public class MatchStats : Il2CppSystem.Object
{
    public MatchStats() { }

    public string MapId;
}
