// Stand-in for the game's MapKillElitesInAreaTask (Assembly-CSharp): only the members the plug-in uses.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Object = UnityEngine.Object;

public class MapKillElitesInAreaTask : MapTask
{
    public MapKillElitesInAreaTask() { }
    public MapKillElitesInAreaTask(IntPtr pointer) : base(pointer) { }

    public bool UsePlayerBarrier;
    public CrusadePlayerBarrier PlayerBarrierPrefab;
    public CrusadePlayerBarrier _playerBarrierInstance;
    public EliminateSpecificEntitiesObjective _eliminationObjective;
    public Il2CppSystem.Collections.Generic.List<EliteGroupCachedData> _possibleEliteGroupsCachedData = new Il2CppSystem.Collections.Generic.List<EliteGroupCachedData>();

    // The activation: the barrier is raised (when the task uses one), and the objective is to kill
    // the elites of its first group (the stand-in spawns none of them).
    public override void DoOnTrigger()
    {
        if (UsePlayerBarrier && PlayerBarrierPrefab != null)
        {
            _playerBarrierInstance = Object.Instantiate(PlayerBarrierPrefab, transform.position, Quaternion.identity);
            _playerBarrierInstance.EnableBarrier();
        }
        var group = _possibleEliteGroupsCachedData.Count > 0 ? _possibleEliteGroupsCachedData[0] : null;
        _eliminationObjective = new EliminateSpecificEntitiesObjective(name, group?.PrefabAddresses?.Length ?? 0);
    }

    public override void DoOnUpdate() { }

    // One group of elites the task may spawn: their prefab addresses and prefab data indexes.
    public class EliteGroupCachedData : Il2CppSystem.Object
    {
        public EliteGroupCachedData() { }
        public Il2CppStringArray PrefabAddresses;
        public Il2CppStructArray<int> PrefabDataIndex;
    }
}
