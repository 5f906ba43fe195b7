// Stand-in for the game's XpDropper (Assembly-CSharp): the experience crystals on the ground, only the
// members the plug-in uses.
using System;
using UnityEngine;

public static class XpDropper
{
    // One entry per crystal on the ground.
    public static Il2CppSystem.Collections.Generic.List<XpCpuState> _xpCpuState = new Il2CppSystem.Collections.Generic.List<XpCpuState>();

    // What the last Drop was given (the game would spawn its crystals from these; -1 = none yet).
    public static int LastDropAmount = -1;
    public static int LastDropInterval = -1;

    // Spawning crystals is the game's; the stand-in spawns none and keeps what it was given.
    public static void Drop(Vector3 sourcePosition, int experienceAmount, int experienceInterval)
    {
        LastDropAmount = experienceAmount;
        LastDropInterval = experienceInterval;
    }

    // The player the last pickup pass collected for: the game's pass checks PlayerEntities[0].
    public static Entity LastPickupPlayer;

    // The pass picks up the crystals on the ground for PlayerEntities[0], who gains their experience.
    public static void OnUpdate()
    {
        var players = GameManagerUtil.PlayerEntities;
        LastPickupPlayer = players != null && players.Count > 0 ? players[0] : null;
        if (LastPickupPlayer == null) return;
        for (int i = 0; i < _xpCpuState.Count; i++)
            if (_xpCpuState[i].Experience > 0f) LastPickupPlayer._experience.AddExperience(_xpCpuState[i].Experience);
        _xpCpuState.Clear();
    }

    public class XpCpuState : Il2CppSystem.Object
    {
        public XpCpuState() { }
        public float Experience;
    }
}
