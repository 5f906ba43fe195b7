// Stand-in for the game's SkillBarPanelReferencesSurvivors (Assembly-CSharp): the HUD's skill bar;
// the plug-in only names it.
using System;
using UnityEngine;

public class SkillBarPanelReferencesSurvivors : MonoBehaviour
{
    public SkillBarPanelReferencesSurvivors() { }
    public SkillBarPanelReferencesSurvivors(IntPtr pointer) : base(pointer) { }
}
