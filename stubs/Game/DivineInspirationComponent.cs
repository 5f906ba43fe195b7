// Stand-in for the game's DivineInspirationComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class DivineInspirationComponent : MonoBehaviour
{
    public bool _setUp;
    public bool _isPaused;
    public PlayerPrefabReferences _originalModel;
    public PlayerPrefabReferences _ascensionModel;
    public float _shardSpawnTimer;
    public Il2CppSystem.Collections.Generic.List<CollectableSecretObject> _orbs;

    public float InspirationAmount { get; set; }

    public DivineInspirationComponent() { }
    public DivineInspirationComponent(IntPtr pointer) : base(pointer) { }

    public Il2CppSystem.Collections.IEnumerator SetupAscensionModelRoutine(Entity entity) =>
        new _SetupAscensionModelRoutine_d__23 { __4__this = this, entity = entity };

    public void AddInspiration(float amount) { InspirationAmount += amount; }
    public void AddInspirationByLifetime(float amount) { InspirationAmount += amount; }
    public void UpdateAll() { }
    public void StartAscension() { }
    public void ResetAscension() { }
    public void ForceAscensionToActivate() { }
    public void FinishOrClearAscension() { }

    // Compiler-generated state machine of SetupAscensionModelRoutine.
    public sealed class _SetupAscensionModelRoutine_d__23 : Il2CppSystem.Object, Il2CppSystem.Collections.IEnumerator
    {
        public int __1__state;
        public Il2CppSystem.Object __2__current;
        public DivineInspirationComponent __4__this;
        public Entity entity;

        public _SetupAscensionModelRoutine_d__23() { }

        public Il2CppSystem.Object Current => __2__current;

        // One step: the component is set up and the routine ends.
        public bool MoveNext()
        {
            if (__1__state != 0) return false;
            __1__state = -1;
            __4__this._setUp = true;
            return false;
        }

        public void Reset() { }
    }
}
