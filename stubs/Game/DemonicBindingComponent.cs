// Stand-in for the game's DemonicBindingComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class DemonicBindingComponent : MonoBehaviour
{
    public bool _isSetup;
    public bool _isPaused;
    public PlayerPrefabReferences _originalModel;
    public PlayerPrefabReferences _ascensionModel;

    public DemonicBindingComponent() { }
    public DemonicBindingComponent(IntPtr pointer) : base(pointer) { }

    public Il2CppSystem.Collections.IEnumerator SetupAscensionModelRoutine(Entity entity, string modelPrefabName) =>
        new _SetupAscensionModelRoutine_d__32 { __4__this = this, entity = entity, modelPrefabName = modelPrefabName };

    public void SpawnDemonicStone() { }
    public void GenerateLoot(Entity entity, GameStatsHealthType healthType) { }

    // Compiler-generated state machine of SetupAscensionModelRoutine.
    public sealed class _SetupAscensionModelRoutine_d__32 : Il2CppSystem.Object, Il2CppSystem.Collections.IEnumerator
    {
        public int __1__state;
        public Il2CppSystem.Object __2__current;
        public DemonicBindingComponent __4__this;
        public Entity entity;
        public string modelPrefabName;

        public _SetupAscensionModelRoutine_d__32() { }

        public Il2CppSystem.Object Current => __2__current;

        // One step: the component is set up and the routine ends.
        public bool MoveNext()
        {
            if (__1__state != 0) return false;
            __1__state = -1;
            __4__this._isSetup = true;
            return false;
        }

        public void Reset() { }
    }
}
