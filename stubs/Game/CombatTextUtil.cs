// Stand-in for the game's CombatTextUtil (Assembly-CSharp): the switches of the indirect drawing of
// combat text; only the members the plug-in uses.
public static class CombatTextUtil
{
    public static bool _disableIndirectArgs;
    public static bool _supportsIndirectArgs;
}
