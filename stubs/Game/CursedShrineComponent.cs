// Stand-in for the game's CursedShrineComponent (Assembly-CSharp): a hero's cursed-shrine ascension,
// only the members the plug-in uses.
using System;
using UnityEngine;

public class CursedShrineComponent : MonoBehaviour
{
    public CursedShrineComponent() { }
    public CursedShrineComponent(IntPtr pointer) : base(pointer) { }

    public Il2CppSystem.Collections.Generic.List<CursedShrineToriiGate> ToriiGateInstances = new Il2CppSystem.Collections.Generic.List<CursedShrineToriiGate>();
    public CursedShrineShrine _shrineInstance;

    public void CastSummoningSkill() { }
    public void ForceAscensionToActivate() { }
    public void FinishOrClearAscension() { }
    public void SpawnToriiGates() { }
}
