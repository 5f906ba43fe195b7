// Stand-in for the game's UnitUtil (Assembly-CSharp): only the members the plug-in uses.
using UnityEngine;

public static class UnitUtil
{
    /// <summary>Adds healthChange to the target's health, kept between 0 and its maximum; at 0 the
    /// target is killed (or, with a revive on death, waits for it).</summary>
    public static void ChangeEntityHealth(Entity attackerEntity, Entity targetEntity, float healthChange, bool isDirect,
        out float effectiveHealthChange, out float absorbedDamage, out bool isImmune)
    {
        effectiveHealthChange = 0f;
        absorbedDamage = 0f;
        isImmune = false;
        var health = targetEntity != null ? targetEntity._health : null;
        if (health == null || health.HasBeenKilled) return;
        float max = targetEntity._stats != null ? targetEntity._stats.GetMaxHealth() : float.MaxValue;
        float before = health.CurrentHealth;
        health.CurrentHealth = Mathf.Clamp(before + healthChange, 0f, Mathf.Max(before, max));
        effectiveHealthChange = health.CurrentHealth - before;
        // At 0 the target is killed, unless a revive is pending on its death: then the revive waits
        // out its delay.
        if (health.CurrentHealth <= 0f)
        {
            if (health.ReviveOnDeath) { health.DelayToRevive = health.ReviveDelay; health.TriggeredRevive = true; }
            else health.HasBeenKilled = true;
        }
        // A hero that lost health rumbles the pad, with the fraction of its maximum lost.
        if (effectiveHealthChange < 0f && targetEntity.IsPlayer())
            HapticsManager.DoGameplayDamageRumble(-effectiveHealthChange / max);
    }

    public static float CalculatePushbackForceMultiplier(StatsComponent casterStats, StatsComponent targetStats) => 1f;

    /// <summary>The summoned entity's summoner is the caster.</summary>
    public static void SetupSummonStats(Entity casterEntity, Entity summonedEntity, Entity originalSummonPrefab)
    {
        if (summonedEntity != null) summonedEntity.Summoner = new EntityReference(casterEntity);
    }

    /// <summary>A skill's area scale: 1 plus its area modifier, times 1 plus its multiplicative one.</summary>
    public static float GetAdjustedScale(SkillModifiersTrait modifiers, StatsComponent stats)
    {
        var m = modifiers != null ? modifiers.Modifiers : null;
        return m == null ? 1f : (1f + m.AreaModifier) * (1f + m.AreaMultiplicativeModifier);
    }

    public static Transform GetTargetTransform(Entity entity, PlaceholderType placeholderType) => entity != null ? entity.transform : null;

    public static void ApplyGenericEnemyScaling(Entity entity, bool isElite, bool scaleHealth, bool scaleDamage, bool scaleSpeed) { }
    public static void ApplyGenericGameModeEnemyScaling(Entity entity) { }
}
