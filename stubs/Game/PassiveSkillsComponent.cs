// Stand-in for the game's PassiveSkillsComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class PassiveSkillsComponent : MonoBehaviour
{
    public PassiveSkillsComponent() { }
    public PassiveSkillsComponent(IntPtr pointer) : base(pointer) { }
}
