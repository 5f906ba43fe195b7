// Stand-in for the game's TimeUtil (Assembly-CSharp): each reason to slow or stop the game holds a
// factor; SetTime sets the clock's time scale to their product.
using UnityEngine;

public static class TimeUtil
{
    public static float PauseTime = 1f;
    public static float LevelUpTime = 1f;
    public static float DeathGuardTime = 1f;
    public static float SlowMotionTime = 1f;
    public static float ControllerDisconnectedTime = 1f;
    public static float CreditsTime = 1f;
    public static float PlayerDataTime = 1f;

    public static void SetTime()
    {
        Time.timeScale = PauseTime * LevelUpTime * DeathGuardTime * SlowMotionTime * ControllerDisconnectedTime * CreditsTime * PlayerDataTime;
    }
}
