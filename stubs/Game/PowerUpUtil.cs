// Stand-in for the game's PowerUpUtil (Assembly-CSharp): applying power-up cards to a hero, only the
// members the plug-in uses. Applying and loading icons are the game's: the stand-in changes nothing and
// has no icons.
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

    public static Sprite GetOrLoadPowerUpSprite(PowerUpData powerUp) => null;

    public static Sprite GetOrLoadPowerUpSprite(string id, SkillIconFallback fallback) => null;
}
