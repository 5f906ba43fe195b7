// Stand-in for the game's ExperienceComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class ExperienceComponent : MonoBehaviour
{
    public ExperienceComponent() { }
    public ExperienceComponent(IntPtr pointer) : base(pointer) { }

    public Entity Entity;
    public int _level;
    public float _experience;
    public float _experienceToAdd;
    public float _requiredExperience;
    public float HiddenExperienceMultiplier = 1f;
    public float _endlessExperienceDiscount;

    public int Level => _level;

    /// <summary>The gain waits in _experienceToAdd until the component's update takes it.</summary>
    public void AddExperience(float experienceAmount) { _experienceToAdd += experienceAmount; }
    public void LevelUpMultipleTimes(int times) { _level += times; }

    public void GetLevelExperienceAndRequirement(out int level, out float experience, out float requiredExperience)
    {
        level = _level;
        experience = _experience;
        requiredExperience = _requiredExperience;
    }

    public void SetLevelAndExperience(int level, float experience, float requiredExperience)
    {
        _level = level;
        _experience = experience;
        _requiredExperience = requiredExperience;
    }
}
