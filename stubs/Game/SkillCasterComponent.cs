// Stand-in for the game's SkillCasterComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

/// <summary>
/// CastSkill only records the skill and parameters and runs its OnCast, returning false just for a
/// null skill.
/// </summary>
public class SkillCasterComponent : MonoBehaviour
{
    public SkillCasterComponent() { }
    public SkillCasterComponent(IntPtr pointer) : base(pointer) { }

    public Entity Entity;
    public Il2CppSystem.Collections.Generic.List<Skill> Skills = new();
    public Il2CppSystem.Collections.Generic.List<Skill> SkillsOnCooldown = new();
    public float RemainingBusyTime;
    public float RemainingGlobalCooldown;
    /// <summary>The last skill cast, with its parameters.</summary>
    public Skill LastCastSkill;
    public SkillActivationParameters LastCastParameters;

    public bool CastSkill(Skill skill, SkillActivationParameters parameters, SkillActivationOptions options)
    {
        if (skill == null) return false;
        LastCastSkill = skill;
        LastCastParameters = parameters;
        skill.OnCast?.Invoke(Entity);
        return true;
    }

    public bool CastSkillAtTarget(Skill skillToCast, Transform targetTransform) =>
        CastSkill(skillToCast, new SkillActivationParameters { TargetTransform = targetTransform }, default);
}
