// Stand-in for the game's LevelUpPanelReplaceableSkillItem (Assembly-CSharp): one skill slot of the
// level-up popup's replace step; only the members the plug-in uses.
using System;
using UnityEngine;
using UnityEngine.UI;

public class LevelUpPanelReplaceableSkillItem : MonoBehaviour
{
    public LevelUpPanelReplaceableSkillItem() { }
    public LevelUpPanelReplaceableSkillItem(IntPtr pointer) : base(pointer) { }

    public Button Button;
    public bool Selected;
}
