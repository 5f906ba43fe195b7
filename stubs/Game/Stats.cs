// Stand-in for the game's Stats (Assembly-CSharp): a set of stat values of a StatsComponent.
using System;

public class Stats : Il2CppSystem.Object
{
    public Stats() { }
    public Stats(IntPtr pointer) : base(pointer) { }

    public float MaxHealth;
    public float ExperienceModifier;
    public float ArmorModifier;
    public float DamageReduction;
    public float BlockChance;

    /// <summary>Every value back to 1 (the neutral factor).</summary>
    public void SetToOne()
    {
        MaxHealth = 1f;
        ExperienceModifier = 1f;
        ArmorModifier = 1f;
        DamageReduction = 1f;
        BlockChance = 1f;
    }

    public void CopyStats(Stats other)
    {
        if (other == null) return;
        MaxHealth = other.MaxHealth;
        ExperienceModifier = other.ExperienceModifier;
        ArmorModifier = other.ArmorModifier;
        DamageReduction = other.DamageReduction;
        BlockChance = other.BlockChance;
    }
}
