// Stand-in for the game's RunePresetsByCharacterId (Assembly-CSharp): one hero's rune presets, only the
// members the plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;

public class RunePresetsByCharacterId : Il2CppSystem.Object
{
    public RunePresetsByCharacterId() { }

    public string CharacterId;
    public CharactersType CharacterIdAsEnum;
    public List<RunePreset> RunesPresets = new List<RunePreset>();
}
