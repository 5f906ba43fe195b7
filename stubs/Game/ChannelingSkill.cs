// Stand-in for the game's ChannelingSkill (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class ChannelingSkill : Skill
{
    public ChannelingSkill() { }
    public ChannelingSkill(IntPtr pointer) : base(pointer) { }

    public bool LastBeingChanneled;
}
