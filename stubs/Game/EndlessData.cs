// Stand-in for the type of GameManagerUtil.InitialEndlessData (Assembly-CSharp): the run data an
// endless run carries from stage to stage, only the members the plug-in uses.
using System;

public class EndlessData : Il2CppSystem.Object
{
    public EndlessData() { }

    public EndlessType EndlessType;
    public int EndlessLevel;

    public int GetEndlessLevel() => EndlessLevel;
}
