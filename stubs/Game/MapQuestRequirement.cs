// Stand-in for the game's MapQuestRequirement (Assembly-CSharp): a questline that needs a map, only
// the members the plug-in uses.
using System;

public class MapQuestRequirement : QuestRequirement
{
    public MapQuestRequirement() { }

    public string RequiredMapId;
}
