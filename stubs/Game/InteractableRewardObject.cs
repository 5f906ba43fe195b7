// Stand-in for the game's InteractableRewardObject (Assembly-CSharp): a chest, only the members the
// plug-in uses.
using System;
using UnityEngine;

public class InteractableRewardObject : MonoBehaviour
{
    public InteractableRewardObject() { }
    public InteractableRewardObject(IntPtr pointer) : base(pointer) { }

    public InteractableTriggerObject TriggerObject;
    public bool HasTriggered;

    public void RemoveRewardObject() => Destroy(gameObject);
}
