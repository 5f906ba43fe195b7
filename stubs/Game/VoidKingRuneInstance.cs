// Stand-in for the type of VoidKingRuneManager.RuneInstances (Assembly-CSharp): one sigil rune with
// its trigger, only the members the plug-in uses.
using System;

public class VoidKingRuneInstance : Il2CppSystem.Object
{
    public VoidKingRuneInstance() { }

    public InteractableTriggerObject RuneTriggerObject;
}
