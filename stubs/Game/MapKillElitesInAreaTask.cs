// Stand-in for the game's MapKillElitesInAreaTask (Assembly-CSharp): only the members the plug-in uses.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

public class MapKillElitesInAreaTask : MapTask
{
    public MapKillElitesInAreaTask() { }
    public MapKillElitesInAreaTask(IntPtr pointer) : base(pointer) { }

    public bool UsePlayerBarrier;
    public CrusadePlayerBarrier PlayerBarrierPrefab;
    public CrusadePlayerBarrier _playerBarrierInstance;
    public EliminateSpecificEntitiesObjective _eliminationObjective;
    public Il2CppSystem.Collections.Generic.List<EliteGroupCachedData> _possibleEliteGroupsCachedData = new Il2CppSystem.Collections.Generic.List<EliteGroupCachedData>();

    public override void DoOnUpdate() { }

    // One group of elites the task may spawn: their prefab addresses and prefab data indexes.
    public class EliteGroupCachedData : Il2CppSystem.Object
    {
        public EliteGroupCachedData() { }
        public Il2CppStringArray PrefabAddresses;
        public Il2CppStructArray<int> PrefabDataIndex;
    }
}
