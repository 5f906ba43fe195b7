// Stand-in for the game's ProjectileSkill (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class ProjectileSkill : Skill
{
    public ProjectileSkill() { }
    public ProjectileSkill(IntPtr pointer) : base(pointer) { }

    public int ProjectilesToFire;
}
