// Stand-in for the game's HapticsManager (Assembly-CSharp): the gamepad rumble; only the members the
// plug-in uses.
public static class HapticsManager
{
    public static float GlobalIntensityMultiplier = 1f;

    public static void DoGameplayDamageRumble(float healthPercentageLost) { }

    public static void OnUpdate() { }
}
