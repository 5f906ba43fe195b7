// Stand-in for the game's SoulHarvestComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class SoulHarvestComponent : MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.List<InGameCollectableSoulDetails> _activeApocalypseCallSoul;

    public float SoulCollected { get; set; }

    public SoulHarvestComponent() { }
    public SoulHarvestComponent(IntPtr pointer) : base(pointer) { }

    public void IncreaseSoulOnCollect(float amount) { SoulCollected += amount; }
    public void GenerateLoot(Entity entity, GameStatsHealthType healthType) { }
}
