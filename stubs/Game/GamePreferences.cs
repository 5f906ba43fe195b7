// Stand-in for the game's GamePreferences (Assembly-CSharp): the player's options, only the members the
// plug-in uses.
using System;

public class GamePreferences : Il2CppSystem.Object
{
    public GamePreferences() { }

    public MinimapScreenPosition MinimapScreenPosition { get; set; }
    public float MinimapOpacity { get; set; }
    public bool DamageNumbersEnabled { get; set; }
    public bool UseIndividualDamageNumbers { get; set; }
    public bool DamageNumberColorsEnabled { get; set; }
    public bool HideAllCombatText { get; set; }
    public bool EnemyHealthBarsDisabled { get; set; }
    public bool EliteEnemyHealthBarsDisabled { get; set; }
    public bool EnableDeathEffect { get; set; }
    public float DamageOverlayIntensity { get; set; }
}
