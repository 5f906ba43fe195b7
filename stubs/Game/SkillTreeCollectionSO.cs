// Stand-in for the game's SkillTreeCollectionSO (Assembly-CSharp): the items of one skill tree; only
// the members the plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

public class SkillTreeCollectionSO : ScriptableObject
{
    public SkillTreeCollectionSO() { }
    public SkillTreeCollectionSO(IntPtr pointer) : base(pointer) { }

    public List<SkillTreeItemSO> Items = new List<SkillTreeItemSO>();
}
