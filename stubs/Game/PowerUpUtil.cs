// Stand-in for the game's PowerUpUtil (Assembly-CSharp): applying power-up cards to a hero, only the
// members the plug-in uses. Applying is the game's: the stand-in changes nothing. A power-up's icon is
// loaded from the host's Resources ("PowerUpIcons/ID"; the placeholder is "PowerUpIcons/Placeholder").
using System;
using UnityEngine;

public static class PowerUpUtil
{
    public enum SkillIconFallback
    {
        Placeholder,
    }

    public static void Apply(PowerUpData powerUp, Entity entity, bool initial) { }

    public static void Remove(PowerUpData powerUp, Entity entity) { }

    public static Sprite GetOrLoadPowerUpSprite(PowerUpData powerUp) => powerUp != null ? Resources.Load<Sprite>("PowerUpIcons/" + powerUp.Id) : null;

    public static Sprite GetOrLoadPowerUpSprite(string id, SkillIconFallback fallback) =>
        Resources.Load<Sprite>("PowerUpIcons/" + id) ?? (fallback == SkillIconFallback.Placeholder ? Resources.Load<Sprite>("PowerUpIcons/Placeholder") : null);
}
