// Stand-in for the game's EliminateEnemiesNonCumulativeObjective (Assembly-CSharp): kill a number of
// enemies counted from a starting kill count, only the members the plug-in uses.
using System;

public class EliminateEnemiesNonCumulativeObjective : ObjectiveBase
{
    public EliminateEnemiesNonCumulativeObjective() { }
    public EliminateEnemiesNonCumulativeObjective(string id, int current, int total) : base(id)
    {
        Current = current;
        Total = total;
    }

    public int Starting;
    public int Current;
    public int Total;

    public override bool IsComplete() => Current >= Total;
}
