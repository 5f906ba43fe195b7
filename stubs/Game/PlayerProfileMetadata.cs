// Stand-in for the game's PlayerProfileMetadata (Assembly-CSharp): only the members the plug-in uses.
using System;

public class PlayerProfileMetadata : SaveVersioning
{
    public PlayerProfileMetadata() { }

    public string ProfileName;
    public long LastPlayedUTCTicks;
    public bool IsCheatedSave;
}
