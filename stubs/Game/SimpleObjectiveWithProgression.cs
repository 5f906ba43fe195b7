// Stand-in for the game's SimpleObjectiveWithProgression (Assembly-CSharp): an objective with a
// progress bar, only the members the plug-in uses.
using System;

public class SimpleObjectiveWithProgression : SimpleObjective
{
    public SimpleObjectiveWithProgression() { }
    public SimpleObjectiveWithProgression(string id, int current, int total) : base(id)
    {
        Current = current;
        Total = total;
    }

    public int Current;
    public int Total;

    public override float GetCurrentProgressPercent() => Total > 0 ? Math.Clamp((float)Current / Total, 0f, 1f) : (Completed ? 1f : 0f);

    // Complete once its progress is full, as its progress bar shows.
    public override bool IsComplete() => GetCurrentProgressPercent() >= 1f;
}
