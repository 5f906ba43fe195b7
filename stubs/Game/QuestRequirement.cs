// Stand-in for the game's base of questline requirements (Assembly-CSharp).
using System;

public class QuestRequirement : Il2CppSystem.Object
{
    public QuestRequirement() { }
}
