// Stand-in for the game's ObjectiveBase (Assembly-CSharp): an objective of the objectives panel, only
// the members the plug-in uses.
using System;

public class ObjectiveBase : Il2CppSystem.Object
{
    public ObjectiveBase() { }
    public ObjectiveBase(string id) { Id = id; }

    public string Id;

    public virtual bool IsComplete() => false;

    // How far the objective is, 0..1.
    public virtual float GetCurrentProgressPercent() => IsComplete() ? 1f : 0f;
}
