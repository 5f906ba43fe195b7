// Stand-in for the game's ChaosEnergyComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class ChaosEnergyComponent : MonoBehaviour
{
    public float _currentChaosEnergy;

    public ChaosEnergyComponent() { }
    public ChaosEnergyComponent(IntPtr pointer) : base(pointer) { }

    public void IncreaseChaosEnergyOnCollect(float amount) { _currentChaosEnergy += amount; }
    public void GenerateLoot(Entity entity, GameStatsHealthType healthType) { }
}
