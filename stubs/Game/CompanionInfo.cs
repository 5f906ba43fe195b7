// Stand-in for the game's CompanionInfo (Assembly-CSharp): one kind of companion and its live instances.
using System;

public class CompanionInfo : Il2CppSystem.Object
{
    public CompanionInfo() { }
    public CompanionInfo(IntPtr pointer) : base(pointer) { }
    public Entity CompanionPrefab;
    public Il2CppSystem.Collections.Generic.List<CompanionInstance> CompanionInstances;
}
