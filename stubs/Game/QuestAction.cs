// Stand-in for the game's QuestAction (Assembly-CSharp): what a quest asks for, only the members the
// plug-in uses.
using System;

public class QuestAction : Il2CppSystem.Object
{
    public QuestAction() { }

    public QuestState State;
}
