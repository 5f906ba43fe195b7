// Stand-in for the game's SummonSequenceEffect (Assembly-CSharp): only the members the plug-in uses. A summon effect that picks from a list of prefabs.
using System;
using UnityEngine;

public class SummonSequenceEffect : SummonEntityEffect
{
    public SummonSequenceEffect() { }
    public SummonSequenceEffect(IntPtr pointer) : base(pointer) { }

    public Il2CppSystem.Collections.Generic.List<Entity> AvailablePrefabs;
}
