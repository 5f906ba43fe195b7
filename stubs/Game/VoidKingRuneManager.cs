// Stand-in for the game's VoidKingRuneManager (Assembly-CSharp): the sigil runes of a crusade map,
// only the members the plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

public class VoidKingRuneManager : MonoBehaviour
{
    public VoidKingRuneManager() { }
    public VoidKingRuneManager(IntPtr pointer) : base(pointer) { }

    public List<VoidKingRuneInstance> RuneInstances = new List<VoidKingRuneInstance>();
}
