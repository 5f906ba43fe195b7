// Stand-in for the game's SkillModifiersTrait (Assembly-CSharp): only the members the plug-in uses. A skill's modifiers trait.
using System;
using UnityEngine;

public class SkillModifiersTrait : Il2CppSystem.Object
{
    public SkillModifiersTrait() { }
    public SkillModifiersTrait(IntPtr pointer) : base(pointer) { }

    public SkillModifiers Modifiers;
}
