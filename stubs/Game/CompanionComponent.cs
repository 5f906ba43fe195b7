// Stand-in for the game's CompanionComponent (Assembly-CSharp): only the members the plug-in uses. A hero's companions.
using System;
using UnityEngine;

public class CompanionComponent : MonoBehaviour
{
    public CompanionComponent() { }
    public CompanionComponent(IntPtr pointer) : base(pointer) { }

    public Il2CppSystem.Collections.Generic.List<CompanionInfo> CompanionInfo;
}
