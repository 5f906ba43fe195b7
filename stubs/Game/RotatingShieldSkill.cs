// Stand-in for the game's RotatingShieldSkill (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class RotatingShieldSkill : Skill
{
    public RotatingShieldSkill() { }
    public RotatingShieldSkill(IntPtr pointer) : base(pointer) { }
}
