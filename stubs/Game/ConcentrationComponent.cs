// Stand-in for the game's ConcentrationComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class ConcentrationComponent : MonoBehaviour
{
    public bool _setUp;
    public bool _isPaused;
    public PlayerPrefabReferences _originalModel;
    public PlayerPrefabReferences _concentrationModel;
    public float _currentConcentration;

    public ConcentrationComponent() { }
    public ConcentrationComponent(IntPtr pointer) : base(pointer) { }

    public Il2CppSystem.Collections.IEnumerator SetupAscensionModelRoutine(Entity entity) =>
        new _SetupAscensionModelRoutine_d__22 { __4__this = this, entity = entity };

    public void GenerateConcentration(float amount) { _currentConcentration += amount; }
    public void OnTakeDamage() { }
    public void ForceAscensionToActivate() { }
    public void FinishOrClearAscension() { }

    // Compiler-generated state machine of SetupAscensionModelRoutine.
    public sealed class _SetupAscensionModelRoutine_d__22 : Il2CppSystem.Object, Il2CppSystem.Collections.IEnumerator
    {
        public int __1__state;
        public Il2CppSystem.Object __2__current;
        public ConcentrationComponent __4__this;
        public Entity entity;

        public _SetupAscensionModelRoutine_d__22() { }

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
