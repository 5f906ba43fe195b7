// Stand-in for the game's CompanionInstance (Assembly-CSharp): one live companion.
using System;

public class CompanionInstance : Il2CppSystem.Object
{
    public CompanionInstance() { }
    public CompanionInstance(IntPtr pointer) : base(pointer) { }
    public Entity Entity;
}
