// Stand-in for the game's HapticsManager (Assembly-CSharp): the gamepad rumble; only the members the
// plug-in uses.
public static class HapticsManager
{
    public static float GlobalIntensityMultiplier = 1f;

    /// <summary>The fraction of health the last rumble was for (-1 before any).</summary>
    public static float LastDamageRumble = -1f;

    public static void DoGameplayDamageRumble(float healthPercentageLost) { LastDamageRumble = healthPercentageLost; }

    public static void OnUpdate() { }
}
