// Stand-in for the game's HealthThreshold (Assembly-CSharp): a health range of a HealthComponent.
using System;

public class HealthThreshold : Il2CppSystem.Object
{
    public HealthThreshold() { }
    public HealthThreshold(IntPtr pointer) : base(pointer) { }
    public float Min;
    public float Max;
}
