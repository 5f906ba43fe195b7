// Stand-in for the game's MyrmidonFavorComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class MyrmidonFavorComponent : MonoBehaviour
{
    public bool _isPaused;

    public bool HasCompletedSetup { get; set; }
    public PlayerPrefabReferences OriginalModel { get; set; }
    public PlayerPrefabReferences ModelWithWeapon { get; set; }
    public float CurrentFavorAmount { get; set; }
    public Entity TargetEntity { get; set; }

    public MyrmidonFavorComponent() { }
    public MyrmidonFavorComponent(IntPtr pointer) : base(pointer) { }

    public Il2CppSystem.Collections.IEnumerator SetupAscensionModelRoutine(Entity entity) =>
        new _SetupAscensionModelRoutine_d__31 { __4__this = this, entity = entity };

    public void GenerateFavor(float amount) { CurrentFavorAmount += amount; }
    // Runs the trident's spawn routine on this component.
    public void SpawnTrident() { StartCoroutine(new _SpawnTridentRoutine_d__39 { __4__this = this }); }
    public void OnCollectTridentHandler(CollectableObject trident) { }
    public void FinishOrClearAscension() { }

    // Compiler-generated state machine of SetupAscensionModelRoutine.
    public sealed class _SetupAscensionModelRoutine_d__31 : Il2CppSystem.Object, Il2CppSystem.Collections.IEnumerator
    {
        public int __1__state;
        public Il2CppSystem.Object __2__current;
        public MyrmidonFavorComponent __4__this;
        public Entity entity;

        public _SetupAscensionModelRoutine_d__31() { }

        public Il2CppSystem.Object Current => __2__current;

        // One step: the component is set up and the routine ends.
        public bool MoveNext()
        {
            if (__1__state != 0) return false;
            __1__state = -1;
            __4__this.HasCompletedSetup = true;
            return false;
        }

        public void Reset() { }
    }

    // Compiler-generated state machine of SpawnTridentRoutine.
    public sealed class _SpawnTridentRoutine_d__39 : Il2CppSystem.Object, Il2CppSystem.Collections.IEnumerator
    {
        public int __1__state;
        public Il2CppSystem.Object __2__current;
        public MyrmidonFavorComponent __4__this;

        public _SpawnTridentRoutine_d__39() { }

        public Il2CppSystem.Object Current => __2__current;

        // One step, then the routine ends.
        public bool MoveNext()
        {
            if (__1__state != 0) return false;
            __1__state = -1;
            return false;
        }

        public void Reset() { }
    }
}
