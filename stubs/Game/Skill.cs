// Stand-in for the game's Skill (Assembly-CSharp): only the members the plug-in uses. A skill is a
// behaviour on its own object under the caster.
using System;
using UnityEngine;

public class Skill : MonoBehaviour
{
    public Skill() { }
    public Skill(IntPtr pointer) : base(pointer) { }

    public SkillType SkillType;
    public string SkillName = "";
    public float Cooldown;
    public float RemainingCooldown;
    public bool IsCharging;
    public int SkillLevel;
    public bool IsSetUp;
    public SkillModifiersTrait Modifiers;
    public SkillChargingTimeTrait ChargingTrait;
    public Entity CasterEntity;
    /// <summary>What the skill does to its caster when cast: the host's part (the game's skill effects).</summary>
    public Action<Entity> OnCast;
    public int PoolSize;

    public void Setup(Entity casterEntity, SkillType skillType, TeamComponentReference team, StatsComponentReference stats,
        PassiveSkillsComponentReference passiveSkills, AnimatorComponentReference animator, Collider casterCollider,
        Il2CppSystem.Nullable<float> cooldownOverride, Il2CppSystem.Nullable<bool> autoCastOverride)
    {
        CasterEntity = casterEntity;
        SkillType = skillType;
        IsSetUp = true;
    }

    /// <summary>Fills the pools of the skill's spawned objects.</summary>
    public void FillPools(int quantity) { PoolSize += quantity; }
    public void CancelExecution() { }
    public void Recycle() { IsSetUp = false; }
}
