// Stand-in for the game's CompanionHungerComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class CompanionHungerComponent : MonoBehaviour
{
    public float _currentFoodAmount;
    public int _currentHungerLevel;
    public Il2CppSystem.Collections.Generic.List<CollectableSecretObject> _activeFoods;

    public CompanionHungerComponent() { }
    public CompanionHungerComponent(IntPtr pointer) : base(pointer) { }

    public void CollectFood(float amount) { _currentFoodAmount += amount; }
    public void GenerateLoot(Entity entity, GameStatsHealthType healthType) { }
}
