// Stand-in for the game's ColorPerCombatTextType (Assembly-CSharp): the look of one kind of combat
// text; only the members the plug-in uses.
using System;
using UnityEngine;

public class ColorPerCombatTextType : Il2CppSystem.Object
{
    public ColorPerCombatTextType() { }
    public ColorPerCombatTextType(IntPtr pointer) : base(pointer) { }

    public CombatTextType Type;
    public bool IsCritical;
    public Color Color;
    public Material FontMaterial;
}
