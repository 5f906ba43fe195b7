// Stand-in for the game's RunePreset (Assembly-CSharp): one set of runes, only the members the plug-in
// uses.
using System;
using Il2CppSystem.Collections.Generic;

public class RunePreset : Il2CppSystem.Object
{
    public RunePreset() { }

    public bool IsActive;
    public List<string> RuneIds = new List<string>();
}
