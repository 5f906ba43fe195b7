// Stand-in for the game's UnlockPortalQuestlineReward (Assembly-CSharp): a questline reward that opens
// a portal to another map, only the members the plug-in uses.
using System;
using UnityEngine;

public class UnlockPortalQuestlineReward : QuestlineReward
{
    public UnlockPortalQuestlineReward() { }

    public string TargetMapId;
    public GameObject PortalObject;
    public HomePortal Portal;

    public void OnSpecialPortalEntered() { }
}
