// Stand-in for the game's NaturesGuardianComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Holds the fields the plug-in reads; Ride, Unride and Tame only change IsRiding or _tameTimer.
/// </summary>
public class NaturesGuardianComponent : MonoBehaviour
{
    public bool _setUp;
    public bool _isPaused;
    public PlayerPrefabReferences _originalModel;
    public PlayerPrefabReferences _ridingModel;
    public float _tameTimer;

    public NavMeshAgent PantherInstance { get; set; }
    public bool IsPantherInGame { get; set; }
    public bool IsRiding { get; set; }

    public NaturesGuardianComponent() { }
    public NaturesGuardianComponent(IntPtr pointer) : base(pointer) { }

    public Il2CppSystem.Collections.IEnumerator SetupAscensionModelRoutine(Entity entity) =>
        new _SetupAscensionModelRoutine_d__31 { __4__this = this, entity = entity };

    public void Ride() { IsRiding = true; }
    public void Unride() { IsRiding = false; }
    public void Tame(float deltaTime) { _tameTimer += deltaTime; }
    public void SpawnPanther() { }
    public void ForceAscensionToActivate() { }

    // Compiler-generated state machine of SetupAscensionModelRoutine.
    public sealed class _SetupAscensionModelRoutine_d__31 : Il2CppSystem.Object, Il2CppSystem.Collections.IEnumerator
    {
        public int __1__state;
        public Il2CppSystem.Object __2__current;
        public NaturesGuardianComponent __4__this;
        public Entity entity;

        public _SetupAscensionModelRoutine_d__31() { }

        public Il2CppSystem.Object Current => __2__current;

        // One step: the component is set up and the routine ends.
        public bool MoveNext()
        {
            if (__1__state != 0) return false;
            __1__state = -1;
            __4__this._setUp = true;
            return false;
        }

        /// <summary>
        /// Empty here, unlike a C# iterator's Reset, which throws NotSupportedException.
        /// </summary>
        public void Reset() { }
    }
}
