// Stand-in for the game's PowerUpRequest (Assembly-CSharp): one pending power-up pick, only the
// members the plug-in uses.
using System;

public class PowerUpRequest : Il2CppSystem.Object
{
    public PowerUpRequest() { }
    public PowerUpRequest(int playerLevel, PowerUpSpecialSource specialSource, bool canBeLocked, bool canBeBanished)
    {
        PlayerLevel = playerLevel;
        SpecialSource = specialSource;
        CanBeLocked = canBeLocked;
        CanBeBanished = canBeBanished;
    }

    public int PlayerLevel;
    public PowerUpSpecialSource SpecialSource;
    public bool CanBeLocked;
    public bool CanBeBanished;
}
