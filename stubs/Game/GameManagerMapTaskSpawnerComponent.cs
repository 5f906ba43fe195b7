// Stand-in for the game's GameManagerMapTaskSpawnerComponent (Assembly-CSharp): the spawner of map
// tasks, only the members the plug-in uses.
using System;
using UnityEngine;
using Object = UnityEngine.Object;

public class GameManagerMapTaskSpawnerComponent : GameManagerBaseComponent
{
    public GameManagerMapTaskSpawnerComponent() { }
    public GameManagerMapTaskSpawnerComponent(IntPtr pointer) : base(pointer) { }

    public int _pendingTasks;
    public int SimultaneousTasks;

    public override void Setup() { }

    public void GetNewTask() { }

    public Il2CppSystem.Collections.IEnumerator SpawnTask(string taskAddress) => new _SpawnTask_d__17(0) { __4__this = this, taskAddress = taskAddress };

    // The compiler-generated coroutine of SpawnTask: its one step loads the task at its address,
    // sets it up and starts it at the spawner.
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
            if (__1__state != 0) return false;
            __1__state = -1;
            var prefab = Resources.Load<MapTask>(taskAddress);
            if (prefab == null) return false;
            var task = Object.Instantiate(prefab);
            task.Setup();
            task.StartTaskAtPosition(__4__this.transform.position, Quaternion.identity);
            return false;
        }

        public Il2CppSystem.Object Current => __2__current;
        public void Reset() { }
    }
}
