// Stand-in for the game's PlayerProfileRunesPresets (Assembly-CSharp): each hero's rune presets, only
// the members the plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;

public class PlayerProfileRunesPresets : SaveVersioning
{
    public PlayerProfileRunesPresets() { }

    public List<RunePresetsByCharacterId> RunesPresets = new List<RunePresetsByCharacterId>();

    // The hero's active preset; the hero's block and an active preset are added when missing.
    public RunePreset GetOrCreateActivePresetByCharacterId(CharactersType characterId)
    {
        RunePresetsByCharacterId byHero = null;
        foreach (var p in RunesPresets)
            if (p != null && p.CharacterIdAsEnum == characterId) { byHero = p; break; }
        if (byHero == null)
        {
            byHero = new RunePresetsByCharacterId { CharacterIdAsEnum = characterId };
            RunesPresets.Add(byHero);
        }
        foreach (var preset in byHero.RunesPresets)
            if (preset != null && preset.IsActive) return preset;
        var made = new RunePreset { IsActive = true };
        byHero.RunesPresets.Add(made);
        return made;
    }
}
