// Stand-in for the game's SkillChargingTimeTrait (Assembly-CSharp): only the members the plug-in uses. The charging part of a skill.
using System;
using UnityEngine;

public class SkillChargingTimeTrait : Il2CppSystem.Object
{
    public SkillChargingTimeTrait() { }
    public SkillChargingTimeTrait(IntPtr pointer) : base(pointer) { }

    public SkillChargingTimeTraitLineArea ChargingArea;
}
