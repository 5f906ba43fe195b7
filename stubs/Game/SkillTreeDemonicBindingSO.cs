// Stand-in for the game's SkillTreeDemonicBindingSO (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class SkillTreeDemonicBindingSO : ScriptableObject
{
    public string AscensionModelPrefabName;

    public SkillTreeDemonicBindingSO() { }
    public SkillTreeDemonicBindingSO(IntPtr pointer) : base(pointer) { }
}
