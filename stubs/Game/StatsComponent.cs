// Stand-in for the game's StatsComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class StatsComponent : MonoBehaviour
{
    public StatsComponent() { }
    public StatsComponent(IntPtr pointer) : base(pointer) { }

    public Stats Stats;
    public Stats MultiplicativeStats;
    public float AbnormalStatusDampening;
    public float AbnormalStatusDampeningFactor;
    /// <summary>The base maximum health times its multiplier.</summary>
    public float GetMaxHealth() => (Stats != null ? Stats.MaxHealth : 0f) * (MultiplicativeStats != null ? MultiplicativeStats.MaxHealth : 1f);
}
