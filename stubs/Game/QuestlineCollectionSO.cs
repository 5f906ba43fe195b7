// Stand-in for the game's QuestlineCollectionSO (Assembly-CSharp): the list of the game's questlines,
// only the members the plug-in uses.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

public class QuestlineCollectionSO : ScriptableObject
{
    public QuestlineCollectionSO() { }
    public QuestlineCollectionSO(IntPtr pointer) : base(pointer) { }

    public Il2CppReferenceArray<QuestlineEntry> Questlines;

    // One questline of the collection: its id, the resource path of its prefab and what unlocks it.
    public class QuestlineEntry : Il2CppSystem.Object
    {
        public QuestlineEntry() { }
        public string Id;
        public string QuestLinePath;
        public Il2CppSystem.Collections.Generic.List<QuestRequirement> Requirements = new Il2CppSystem.Collections.Generic.List<QuestRequirement>();
    }
}
