// Stand-in for the game's SkillTreeDeathGuardSO (Assembly-CSharp): only the members the plug-in uses.
using System;

public class SkillTreeDeathGuardSO : SkillTreeItemSO
{
    public SkillTreeDeathGuardSO() { }
    public SkillTreeDeathGuardSO(IntPtr pointer) : base(pointer) { }

    public int DeathGuardsPerLevel;
}
