// Stand-in for the game's ChannelingForwardProjectileSkill (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class ChannelingForwardProjectileSkill : ChannelingSkill
{
    public ChannelingForwardProjectileSkill() { }
    public ChannelingForwardProjectileSkill(IntPtr pointer) : base(pointer) { }

    public string LifeTimePropertyName = "";
    public int _vfxLifeTimePropertyID;
}
