// Stand-in for the game's MapKillBossesInAreaTask (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class MapKillBossesInAreaTask : MapTask
{
    public MapKillBossesInAreaTask() { }
    public MapKillBossesInAreaTask(IntPtr pointer) : base(pointer) { }

    public bool UsePlayerBarrier;
    public CrusadePlayerBarrier PlayerBarrierPrefab;
    public CrusadePlayerBarrier _playerBarrierInstance;
    public EliminateSpecificEntitiesObjective _eliminationObjective;

    public override void DoOnUpdate() { }

    // The compiler-generated coroutine of the boss spawn routine: it ends on its first step.
    public sealed class _SpawnBossRoutine_d__16 : Il2CppSystem.Object, Il2CppSystem.Collections.IEnumerator
    {
        public int __1__state;
        public Il2CppSystem.Object __2__current;
        public int tier;
        public int skillsTier;

        public _SpawnBossRoutine_d__16() { }

        public bool MoveNext()
        {
            __1__state = -1;
            return false;
        }

        public Il2CppSystem.Object Current => __2__current;
        public void Reset() { }
    }
}
