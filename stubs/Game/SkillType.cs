// Stand-in for the game's SkillType (Assembly-CSharp): a flag set; only the member src names, with
// the number src shows for it (CastSync tests summon skills as 0x2000000).
using System;

[Flags]
public enum SkillType
{
    SummonEntity = 0x2000000,
}
