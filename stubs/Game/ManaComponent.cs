// Stand-in for the game's ManaComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class ManaComponent : MonoBehaviour
{
    public ManaComponent() { }
    public ManaComponent(IntPtr pointer) : base(pointer) { }

    public float ManaCollected;
    public float _spawnCooldown;
    public Il2CppSystem.Collections.Generic.List<ActiveManaCrystal> _activeManaCrystals = new();

    public void IncreaseManaOnCollect() { }
    public void StartAscension() { }
    public void ResetAscension() { }
    public void FinishOrClearAscension() { }
    public static void UpdateAll() { }

    /// <summary>A mana crystal on the ground, with its pickup.</summary>
    public class ActiveManaCrystal : Il2CppSystem.Object
    {
        public ActiveManaCrystal() { }
        public ActiveManaCrystal(IntPtr pointer) : base(pointer) { }
        public CollectableSecretObject Mana;
    }
}
