// Stand-in for the game's SkillActivationOptions (Assembly-CSharp): checks a cast may skip; only the
// member src names.

public enum SkillActivationOptions
{
    IgnoreAll,
}
