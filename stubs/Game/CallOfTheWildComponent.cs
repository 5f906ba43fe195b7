// Stand-in for the game's CallOfTheWildComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class CallOfTheWildComponent : MonoBehaviour
{
    public int NextFootprintIndex { get; set; }
    public Il2CppSystem.Collections.Generic.List<CallOfTheWildFootprint> FootprintInstances { get; set; }

    public CallOfTheWildComponent() { }
    public CallOfTheWildComponent(IntPtr pointer) : base(pointer) { }

    public void SpawnFootprints() { }
    public void SetNextFootprintTarget() { NextFootprintIndex++; }
    public void CastSummoningSkill() { }
}
