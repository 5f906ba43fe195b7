// Stand-in for the game's EliminateSpecificEntitiesObjective (Assembly-CSharp): kill these entities,
// only the members the plug-in uses.
using System;

public class EliminateSpecificEntitiesObjective : ObjectiveBase
{
    public EliminateSpecificEntitiesObjective() { }
    public EliminateSpecificEntitiesObjective(string id, int total) : base(id) { Total = total; }

    public int Current;
    public int Total;
    public Il2CppSystem.Collections.Generic.List<Entity> EntitiesToEliminate = new Il2CppSystem.Collections.Generic.List<Entity>();

    public override bool IsComplete() => Current >= Total;

    public override float GetCurrentProgressPercent() => Total > 0 ? Math.Clamp((float)Current / Total, 0f, 1f) : 1f;
}
