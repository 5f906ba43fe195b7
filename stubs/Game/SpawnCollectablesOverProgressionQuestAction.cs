// Stand-in for the game's SpawnCollectablesOverProgressionQuestAction (Assembly-CSharp): collectables
// spread over the map, only the members the plug-in uses.
using System;

public class SpawnCollectablesOverProgressionQuestAction : QuestAction
{
    public SpawnCollectablesOverProgressionQuestAction() { }

    public CollectableObject CollectablePrefab;
    public Il2CppSystem.Collections.Generic.List<CollectableObject> ActiveCollectables = new Il2CppSystem.Collections.Generic.List<CollectableObject>();
}
