// Stand-in for the game's SiegeExpertComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

/// <summary>
/// Records rescues in OnRescue and sets _isSetup in the single step of SetupAscensionModelRoutine;
/// the other ascension methods have empty bodies here.
/// </summary>
public class SiegeExpertComponent : MonoBehaviour
{
    public bool _isSetup;
    public bool _isPaused;
    public PlayerPrefabReferences _originalModel;
    public PlayerPrefabReferences _ascensionModel;
    public int _rescuedCount;
    public float _spawnTimer;

    public SiegeExpertComponent() { }
    public SiegeExpertComponent(IntPtr pointer) : base(pointer) { }

    public Il2CppSystem.Collections.IEnumerator SetupAscensionModelRoutine(Entity entity) =>
        new _SetupAscensionModelRoutine_d__27 { __4__this = this, entity = entity };

    public void OnRescue() { _rescuedCount++; }
    public void Activate() { }
    public void UpdateAll() { }
    public void StartAscension() { }
    public void ResetAscension() { }
    public void ForceAscensionToActivate() { }
    public void FinishOrClearAscension() { }

    // Compiler-generated state machine of SetupAscensionModelRoutine.
    public sealed class _SetupAscensionModelRoutine_d__27 : Il2CppSystem.Object, Il2CppSystem.Collections.IEnumerator
    {
        public int __1__state;
        public Il2CppSystem.Object __2__current;
        public SiegeExpertComponent __4__this;
        public Entity entity;

        public _SetupAscensionModelRoutine_d__27() { }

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
