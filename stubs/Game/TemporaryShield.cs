// Stand-in for the game's TemporaryShield (Assembly-CSharp): an entry of HealthComponent.TemporaryShields.
using System;

public class TemporaryShield : Il2CppSystem.Object
{
    public TemporaryShield() { }
    public TemporaryShield(IntPtr pointer) : base(pointer) { }
}
