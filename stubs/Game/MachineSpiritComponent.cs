// Stand-in for the game's MachineSpiritComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

public class MachineSpiritComponent : MonoBehaviour
{
    public bool _hasCompletedSetup;
    public Skill _skill;
    public int _mineralsPendingProcessing;
    public Il2CppReferenceArray<MeshRenderer> _headCrystalVfxInstances;
    public Il2CppReferenceArray<GameObject> _crystalBindingVfxLines;

    public Entity TargetEntity { get; set; }
    public int MiningStages { get; set; }
    public int CurrentMiningProgress { get; set; }
    public bool IsAscensionActive { get; set; }
    public MachineSpiritMineral MineralCrystalInstance { get; set; }

    public MachineSpiritComponent() { }
    public MachineSpiritComponent(IntPtr pointer) : base(pointer) { }

    public void OnCollectMineral() { _mineralsPendingProcessing++; }
    public void SpawnMiningCrystal() { }
    /// <summary>How many times the skill modifiers were added or removed.</summary>
    public int ModifierCalls;

    public void AddSkillModifiers() { ModifierCalls++; }
    public void RemoveSkillModifiers() { ModifierCalls++; }
    public void UpdateAll() { }
    public void FinishOrClearAscension() { IsAscensionActive = false; }
}
