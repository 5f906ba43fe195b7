// Stand-in for the game's XpDropper (Assembly-CSharp): the experience crystals on the ground, only the
// members the plug-in uses.
using System;
using UnityEngine;

public static class XpDropper
{
    // One entry per crystal on the ground.
    public static Il2CppSystem.Collections.Generic.List<XpCpuState> _xpCpuState = new Il2CppSystem.Collections.Generic.List<XpCpuState>();

    // Spawning crystals is the game's; the stand-in spawns none.
    public static void Drop(Vector3 sourcePosition, int experienceAmount, int experienceInterval) { }

    public static void OnUpdate() { }

    public class XpCpuState : Il2CppSystem.Object
    {
        public XpCpuState() { }
    }
}
