// Stand-in for the game's SkillType (Assembly-CSharp): a flag set; only the member src names.
using System;

[Flags]
public enum SkillType
{
    SummonEntity = 1,
}
