// Stand-in for the game's SkillModifiers (Assembly-CSharp): only the members the plug-in uses. The modifiers a skill's traits add up.
using System;
using UnityEngine;

public class SkillModifiers : Il2CppSystem.Object
{
    public SkillModifiers() { }
    public SkillModifiers(IntPtr pointer) : base(pointer) { }

    public float AreaModifier;
    public float AreaMultiplicativeModifier;
}
