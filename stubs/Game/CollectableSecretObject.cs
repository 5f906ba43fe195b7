// Stand-in for the game's CollectableSecretObject (Assembly-CSharp): a pickup a player stands on for a
// while, only the members the plug-in uses.
using System;
using UnityEngine;

public class CollectableSecretObject : CollectableObject
{
    public CollectableSecretObject() { }
    public CollectableSecretObject(IntPtr pointer) : base(pointer) { }

    public float TimeToCollect;
    public float InitialCooldown;

    public void Setup() { }
    /// <summary>The collider that last came into the pickup's trigger.</summary>
    public Collider Entered;
    public void OnTriggerEnter(Collider other) { Entered = other; }
    public void OnTriggerStay(Collider other) { }
    public void OnTriggerExit(Collider other) { }
}
