// Stand-in for the game's HealthComponent (Assembly-CSharp): only the members the plug-in uses. Live
// components are listed in Instances, which the game's UpdateAll walks.
using System;
using UnityEngine;

public class HealthComponent : MonoBehaviour
{
    public HealthComponent() { }
    public HealthComponent(IntPtr pointer) : base(pointer) { }

    public static ComponentList<HealthComponent> Instances = new();

    public Entity Entity;
    public float CurrentHealth;
    public bool HasBeenKilled;
    public bool HasBeenRecycled;
    public bool DegisteredEntity;
    public bool ReviveOnDeath;
    public bool SetUp;
    public float InvulnerabilityTime;
    public bool TriggeredDissolve;
    public float CurrentTimeToWaitUntilDissolve;
    public float DissolveSpeedMultiplier = 1f;
    public int CurrentThresholdIndex;
    public Il2CppSystem.Collections.Generic.List<HealthThreshold> HealthThresholds;
    public Il2CppSystem.Collections.Generic.List<TemporaryShield> TemporaryShields;
    public Il2CppSystem.Collections.Generic.List<AttackerReference> AttackerList;
    public CharacterLayerComponentReference _characterLayer;
    public bool ThresholdChanged;
    public GameStatsHealthType GameStatsHealthType;
    public bool AvoidCreatingHealthBar;
    public bool IgnoreMinimapTracking;
    public int MinimapIconId;
    // A hero who dies with a revive pending gets up after the delay.
    public float ReviveDelay;
    public float DelayToRevive;
    public bool TriggeredRevive;
    public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Renderer> TakeDamageShaderRenderers;
    public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Renderer> DecalShaderRenderers;

    private void OnEnable() => Instances.Add(this);
    private void OnDisable() => Instances.Remove(this);

    public static void UpdateAll() { }

    /// <summary>An entity that hit this one.</summary>
    public class AttackerReference : Il2CppSystem.Object
    {
        public AttackerReference() { }
        public AttackerReference(IntPtr pointer) : base(pointer) { }
        public Entity Entity;
    }
}
