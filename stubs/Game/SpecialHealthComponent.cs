// Stand-in for the game's SpecialHealthComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class SpecialHealthComponent : MonoBehaviour
{
    public SpecialHealthComponent() { }
    public SpecialHealthComponent(IntPtr pointer) : base(pointer) { }

    public Il2CppSystem.Collections.Generic.List<SpecialHealth> CurrentSpecialHealths;
}
