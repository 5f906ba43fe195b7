// Stand-in for the game's SkillTreeLockSO (Assembly-CSharp): only the members the plug-in uses.
using System;

public class SkillTreeLockSO : SkillTreeItemSO
{
    public SkillTreeLockSO() { }
    public SkillTreeLockSO(IntPtr pointer) : base(pointer) { }

    public int LocksPerLevel;
}
