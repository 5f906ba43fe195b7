// Stand-in for the game's SkillTreeItemSO (Assembly-CSharp): one node of a skill tree, only the members
// the plug-in uses.
using System;
using UnityEngine;

public class SkillTreeItemSO : ScriptableObject
{
    public SkillTreeItemSO() { }
    public SkillTreeItemSO(IntPtr pointer) : base(pointer) { }

    public string Id;
    public int IdHash;
}
