// Stand-in for the game's CrusadeDoorObject (Assembly-CSharp): the boss gate of a crusade map and its
// two triggers, only the members the plug-in uses.
using System;
using UnityEngine;

public class CrusadeDoorObject : MonoBehaviour
{
    public CrusadeDoorObject() { }
    public CrusadeDoorObject(IntPtr pointer) : base(pointer) { }

    public InteractableOneTimeTrigger DoorTrigger;
    public InteractableOneTimeTrigger BossRoomTrigger;

    public void OnEnable() { }

    public void EnableDoorTrigger() { if (DoorTrigger != null) DoorTrigger.gameObject.SetActive(true); }
}
