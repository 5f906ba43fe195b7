// Stand-in for the game's GameManagerInteractableGuardedRewardSpawnerComponent (Assembly-CSharp):
// the spawner of guarded rewards, only the members the plug-in uses.
using System;
using UnityEngine;

public class GameManagerInteractableGuardedRewardSpawnerComponent : GameManagerBaseComponent
{
    public GameManagerInteractableGuardedRewardSpawnerComponent() { }
    public GameManagerInteractableGuardedRewardSpawnerComponent(IntPtr pointer) : base(pointer) { }

    public Il2CppSystem.Collections.IEnumerator SpawnReward(bool isForced) => new _SpawnReward_d__16(0) { __4__this = this, isForced = isForced };

    // The compiler-generated coroutine of SpawnReward: it ends on its first step.
    public sealed class _SpawnReward_d__16 : Il2CppSystem.Object, Il2CppSystem.Collections.IEnumerator
    {
        public int __1__state;
        public Il2CppSystem.Object __2__current;
        public GameManagerInteractableGuardedRewardSpawnerComponent __4__this;
        public bool isForced;

        public _SpawnReward_d__16() { }
        public _SpawnReward_d__16(int __1__state) { this.__1__state = __1__state; }

        public bool MoveNext()
        {
            __1__state = -1;
            return false;
        }

        public Il2CppSystem.Object Current => __2__current;
        public void Reset() { }
    }
}
