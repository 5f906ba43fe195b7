// Stand-in for the game's SpecialHealth (Assembly-CSharp): an amount of one kind of special health.
using System;

public class SpecialHealth : Il2CppSystem.Object
{
    public SpecialHealth() { }
    public SpecialHealth(IntPtr pointer) : base(pointer) { }
    public int HealthType;
    public float HealthValue;
}
