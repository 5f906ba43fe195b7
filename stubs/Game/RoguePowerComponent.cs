// Stand-in for the game's RoguePowerComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class RoguePowerComponent : MonoBehaviour
{
    public float _elapsedTimeWaitingForQuest;

    public RoguePowerComponent() { }
    public RoguePowerComponent(IntPtr pointer) : base(pointer) { }

    public void SpawnQuestNpc() { }
    public void FulfillContract() { }
}
