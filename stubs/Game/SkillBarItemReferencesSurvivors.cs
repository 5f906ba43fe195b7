// Stand-in for the game's SkillBarItemReferencesSurvivors (Assembly-CSharp): one slot of the HUD's
// skill bar; only the members the plug-in uses.
using System;
using UnityEngine;

public class SkillBarItemReferencesSurvivors : MonoBehaviour
{
    public SkillBarItemReferencesSurvivors() { }
    public SkillBarItemReferencesSurvivors(IntPtr pointer) : base(pointer) { }

    public Skill SlotSkill;
    public int LastSkilLevel;
    /// <summary>The slot's skill icon, and the cooldown drawn over it.</summary>
    public UnityEngine.UI.Image SkillIcon;
    public UnityEngine.UI.Image CooldownFill;
}
