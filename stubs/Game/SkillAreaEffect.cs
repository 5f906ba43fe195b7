// Stand-in for the game's SkillAreaEffect (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class SkillAreaEffect : MonoBehaviour
{
    public SkillAreaEffect() { }
    public SkillAreaEffect(IntPtr pointer) : base(pointer) { }
}
