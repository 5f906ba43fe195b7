// Stand-in for the game's CollectableSecretObjectReceiverTrigger (Assembly-CSharp): only the members
// the plug-in uses.
using System;
using UnityEngine;

public class CollectableSecretObjectReceiverTrigger : MonoBehaviour
{
    public CollectableSecretObjectReceiverTrigger() { }
    public CollectableSecretObjectReceiverTrigger(IntPtr pointer) : base(pointer) { }
}
