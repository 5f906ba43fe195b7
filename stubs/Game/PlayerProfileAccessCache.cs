// Stand-in for the game's PlayerProfileAccessCache (Assembly-CSharp): lookups the game builds from the
// profile, only the members the plug-in uses.
using System;

public static class PlayerProfileAccessCache
{
    // Rebuilding the lookups is the game's; the stand-in keeps none.
    public static void SetupUnlockedCharacters(PlayerProfileUnlockedCharacters unlockedCharacters) { }
}
