// Stand-in for the game's CallOfTheWildFootprint (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class CallOfTheWildFootprint : MonoBehaviour
{
    public CallOfTheWildFootprint() { }
    public CallOfTheWildFootprint(IntPtr pointer) : base(pointer) { }

    /// <summary>The collider that last stepped on the footprint.</summary>
    public Collider Entered;
    public void OnTriggerEnter(Collider other) { Entered = other; }
}
