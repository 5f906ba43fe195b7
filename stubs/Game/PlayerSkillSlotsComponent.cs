// Stand-in for the game's PlayerSkillSlotsComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class PlayerSkillSlotsComponent : MonoBehaviour
{
    public PlayerSkillSlotsComponent() { }
    public PlayerSkillSlotsComponent(IntPtr pointer) : base(pointer) { }

    public Il2CppSystem.Collections.Generic.List<Skill> Slots = new();
}
