// Stand-in for the game's QuestlineReward (Assembly-CSharp): what finishing a questline grants, only
// the members the plug-in uses.
using System;

public class QuestlineReward : Il2CppSystem.Object
{
    public QuestlineReward() { }

    public virtual void GrantReward() { }
}
