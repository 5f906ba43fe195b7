// Stand-in for the game's MultiProjectileSkill (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class MultiProjectileSkill : Skill
{
    public MultiProjectileSkill() { }
    public MultiProjectileSkill(IntPtr pointer) : base(pointer) { }

    public int MinProjectilesQuantity;
    public int MaxProjectilesQuantity;
}
