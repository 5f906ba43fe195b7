// Stand-in for the game's CollectableSecretObjectReceiver (Assembly-CSharp): where carried
// collectables are delivered, only the members the plug-in uses.
using System;
using UnityEngine;

public class CollectableSecretObjectReceiver : MonoBehaviour
{
    public CollectableSecretObjectReceiver() { }
    public CollectableSecretObjectReceiver(IntPtr pointer) : base(pointer) { }

    // How full the receiver looks, 0..1.
    public float VisualFeedback;

    public void SetVisualFeedback(float value) => VisualFeedback = value;
}
