// Stand-in for the game's AchievementUtil (Assembly-CSharp): only the members the plug-in uses.
using System;
using System.Collections.Generic;

public static class AchievementUtil
{
    // The unlocked achievements, keyed by the hash code of their id.
    public static HashSet<int> Unlocked { get; set; } = new HashSet<int>();
}
