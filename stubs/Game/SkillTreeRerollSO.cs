// Stand-in for the game's SkillTreeRerollSO (Assembly-CSharp): only the members the plug-in uses.
using System;

public class SkillTreeRerollSO : SkillTreeItemSO
{
    public SkillTreeRerollSO() { }
    public SkillTreeRerollSO(IntPtr pointer) : base(pointer) { }

    public int RerollsPerLevel;
}
