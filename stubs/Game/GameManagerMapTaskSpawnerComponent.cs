// Stand-in for the game's GameManagerMapTaskSpawnerComponent (Assembly-CSharp): the spawner of map
// tasks, only the members the plug-in uses.
using System;
using UnityEngine;

public class GameManagerMapTaskSpawnerComponent : GameManagerBaseComponent
{
    public GameManagerMapTaskSpawnerComponent() { }
    public GameManagerMapTaskSpawnerComponent(IntPtr pointer) : base(pointer) { }

    public int _pendingTasks;
    public int SimultaneousTasks;

    public override void Setup() { }

    public void GetNewTask() { }

    public Il2CppSystem.Collections.IEnumerator SpawnTask(string taskAddress) => new _SpawnTask_d__17(0) { __4__this = this, taskAddress = taskAddress };

    // The compiler-generated coroutine of SpawnTask: it ends on its first step.
    public sealed class _SpawnTask_d__17 : Il2CppSystem.Object, Il2CppSystem.Collections.IEnumerator
    {
        public int __1__state;
        public Il2CppSystem.Object __2__current;
        public GameManagerMapTaskSpawnerComponent __4__this;
        public string taskAddress;

        public _SpawnTask_d__17() { }
        public _SpawnTask_d__17(int __1__state) { this.__1__state = __1__state; }

        public bool MoveNext()
        {
            __1__state = -1;
            return false;
        }

        public Il2CppSystem.Object Current => __2__current;
        public void Reset() { }
    }
}
