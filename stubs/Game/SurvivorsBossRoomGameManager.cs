// Stand-in for the game's SurvivorsBossRoomGameManager (Assembly-CSharp): the boss-rush arena's
// manager, only the members the plug-in uses.
using System;
using UnityEngine;

public class SurvivorsBossRoomGameManager : MonoBehaviour
{
    public SurvivorsBossRoomGameManager() { }
    public SurvivorsBossRoomGameManager(IntPtr pointer) : base(pointer) { }

    public void SpawnNextBoss() { }
    public void OnPlayerEnterPortal() { }
    public void OnPlayerEnterEndlessPortal() { }
    public void OnPlayerEnterBossRushPortal() { }
}
