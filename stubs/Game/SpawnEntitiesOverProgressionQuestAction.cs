// Stand-in for the game's SpawnEntitiesOverProgressionQuestAction (Assembly-CSharp): only the members
// the plug-in uses.
using System;

public class SpawnEntitiesOverProgressionQuestAction : QuestAction
{
    public SpawnEntitiesOverProgressionQuestAction() { }

    public string EntityPrefabAddress;
    public bool AdjustEntityAddressPerTier;
}
