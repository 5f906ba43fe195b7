// Stand-in for the game's SkillTreeBanishSO (Assembly-CSharp): only the members the plug-in uses.
using System;

public class SkillTreeBanishSO : SkillTreeItemSO
{
    public SkillTreeBanishSO() { }
    public SkillTreeBanishSO(IntPtr pointer) : base(pointer) { }

    public int BanishesPerLevel;
}
