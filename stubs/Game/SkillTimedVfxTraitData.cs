// Stand-in for the game's SkillTimedVfxTraitData (Assembly-CSharp): only the members the plug-in uses. How long a skill's timed effect lasts.
using System;
using UnityEngine;

public class SkillTimedVfxTraitData : Il2CppSystem.Object
{
    public SkillTimedVfxTraitData() { }
    public SkillTimedVfxTraitData(IntPtr pointer) : base(pointer) { }
}
