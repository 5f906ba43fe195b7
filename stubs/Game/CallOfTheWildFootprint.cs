// Stand-in for the game's CallOfTheWildFootprint (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class CallOfTheWildFootprint : MonoBehaviour
{
    public CallOfTheWildFootprint() { }
    public CallOfTheWildFootprint(IntPtr pointer) : base(pointer) { }

    public void OnTriggerEnter(Collider other) { }
}
