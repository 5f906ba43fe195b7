// Stand-in for the game's ProxyGodSkill (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class ProxyGodSkill : Skill
{
    public ProxyGodSkill() { }
    public ProxyGodSkill(IntPtr pointer) : base(pointer) { }

    public void DoActivate() { }
}
