// Stand-in for the game's Quest (Assembly-CSharp): one step of a questline, only the members the
// plug-in uses.
using System;

public class Quest : Il2CppSystem.Object
{
    public Quest() { }

    public Il2CppSystem.Collections.Generic.List<QuestAction> QuestActions = new Il2CppSystem.Collections.Generic.List<QuestAction>();
}
