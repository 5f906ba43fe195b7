using System;

namespace SoulstoneCoop;

/// <summary>
/// Once, the first time it runs with the game's preferences loaded, sets the game's Interface options to the values
/// recommended for co-op and saves them. These are the minimap placement and opacity, the damage numbers, the health
/// bars, the death effect and the damage overlay. After that, nothing touches them again.
/// </summary>
internal static class CoopGameDefaults
{
    internal static void TryApply()
    {
        // The saved flag makes this run once for good, not once per session.
        if (Plugin.GameDefaultsApplied.Value) return;
        try
        {
            GamePreferences prefs = Global.GamePreferences;
            if (prefs == null) return; // not loaded yet: tried again next time
            prefs.MinimapScreenPosition = MinimapScreenPosition.TopLeft;
            prefs.MinimapOpacity = 0.7f;
            prefs.DamageNumbersEnabled = true;
            prefs.UseIndividualDamageNumbers = false;
            prefs.DamageNumberColorsEnabled = false;
            prefs.EnemyHealthBarsDisabled = true;
            prefs.EliteEnemyHealthBarsDisabled = false;
            prefs.EnableDeathEffect = true;
            prefs.DamageOverlayIntensity = 0.7f;
            // The values are saved before the flag is set, so a failed save leaves the flag unset
            // unless the catch sets it.
            Global.SaveGamePreferences();
            Plugin.GameDefaultsApplied.Value = true;
            Plugin.Log.LogInfo("[Options] the game's Interface options set to the co-op recommended values (once).");
        }
        catch (Exception ex)
        {
            // The flag is set on failure as well, so the recommended values are never tried again,
            // even in later sessions.
            Plugin.GameDefaultsApplied.Value = true; // just one complaint for the whole session
            Plugin.Log.LogWarning("[Options] recommended game options: " + ex.Message);
        }
    }
}
