// Stand-in for the type of GameData.Progression (Assembly-CSharp): the match's progress counters,
// only the members the plug-in uses.
using System;

public class GameProgression : Il2CppSystem.Object
{
    public GameProgression() { }

    public int CompletedProgressObjectiveProgression;
    public float CompletedObjectiveProgression;
    public float CurrentObjectiveProgression;
    public float TotalObjectiveProgression;
}
