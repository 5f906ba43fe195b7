// Stand-in for the game's MechatronComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

/// <summary>
/// Holds the fields the plug-in reads; the setup routine only sets _setUp and ends.
/// </summary>
public class MechatronComponent : MonoBehaviour
{
    public bool _setUp;
    public bool _isPaused;
    public PlayerPrefabReferences _originalModel;
    public PlayerPrefabReferences _robotModel;
    public float _currentEnergy;
    public Il2CppSystem.Collections.Generic.List<CollectableSecretObject> _activeRobotParts;

    public MechatronComponent() { }
    public MechatronComponent(IntPtr pointer) : base(pointer) { }

    public Il2CppSystem.Collections.IEnumerator SetupAscensionModelRoutine(Entity entity) =>
        new _SetupAscensionModelRoutine_d__24 { __4__this = this, entity = entity };

    public void CollectRobotPart(float energy) { _currentEnergy += energy; }
    public void ForceAscensionToActivate() { }
    public void FinishOrClearAscension() { }
    public void GenerateLoot(Entity entity, GameStatsHealthType healthType) { }

    // Compiler-generated state machine of SetupAscensionModelRoutine.
    public sealed class _SetupAscensionModelRoutine_d__24 : Il2CppSystem.Object, Il2CppSystem.Collections.IEnumerator
    {
        public int __1__state;
        public Il2CppSystem.Object __2__current;
        public MechatronComponent __4__this;
        public Entity entity;

        public _SetupAscensionModelRoutine_d__24() { }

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
