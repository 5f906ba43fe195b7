// Stand-in for the game's AreaSkill (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class AreaSkill : Skill
{
    public AreaSkill() { }
    public AreaSkill(IntPtr pointer) : base(pointer) { }

    public int AreasToSpawn;
}
