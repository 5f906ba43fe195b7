// Stand-in for the game's PlayerProfileProgressCheckpoint (Assembly-CSharp): only the members the
// plug-in uses.
using System;

public class PlayerProfileProgressCheckpoint : SaveVersioning
{
    public PlayerProfileProgressCheckpoint() { }

    public ProgressStep ProgressSteps;

    // The steps reached, one flag each.
    [Flags]
    public enum ProgressStep
    {
    }
}
