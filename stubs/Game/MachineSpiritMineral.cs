// Stand-in for the game's MachineSpiritMineral (Assembly-CSharp): a mineral meant for one hero, only
// the members the plug-in uses.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

public class MachineSpiritMineral : MonoBehaviour
{
    public MachineSpiritMineral() { }
    public MachineSpiritMineral(IntPtr pointer) : base(pointer) { }

    public Entity _targetEntity;
    public Il2CppReferenceArray<GameObject> MineralModelPerMiningCycle;
    public int _totalMineralSpawned;

    /// <summary>How many trigger messages (enter, stay, exit) reached the mineral.</summary>
    public int TriggerCalls;

    public void OnTriggerEnter(Collider other) { TriggerCalls++; }
    public void OnTriggerStay(Collider other) { TriggerCalls++; }
    public void OnTriggerExit(Collider other) { TriggerCalls++; }
}
