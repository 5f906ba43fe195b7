// Stand-in for the game's PlayerProfileVoiceOverTriggers (Assembly-CSharp): only the members the
// plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;

public class PlayerProfileVoiceOverTriggers : SaveVersioning
{
    public PlayerProfileVoiceOverTriggers() { }

    public List<string> PlayedVoiceOverTriggersIds = new List<string>();
}
