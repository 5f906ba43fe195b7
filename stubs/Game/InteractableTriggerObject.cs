// Stand-in for the game's InteractableTriggerObject (Assembly-CSharp): the object that carries a
// one-time trigger, only the members the plug-in uses.
using System;
using UnityEngine;

public class InteractableTriggerObject : MonoBehaviour
{
    public InteractableTriggerObject() { }
    public InteractableTriggerObject(IntPtr pointer) : base(pointer) { }

    public InteractableOneTimeTrigger OneTimeTrigger;
}
