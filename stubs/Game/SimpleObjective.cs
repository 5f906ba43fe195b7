// Stand-in for the game's SimpleObjective (Assembly-CSharp): an objective that is done or not, only
// the members the plug-in uses.
using System;

public class SimpleObjective : ObjectiveBase
{
    public SimpleObjective() { }
    public SimpleObjective(string id) : base(id) { }

    public bool Completed;

    public override bool IsComplete() => Completed;
}
