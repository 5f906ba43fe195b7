// Stand-in for the game's CollectablePowerUpRequest (Assembly-CSharp): a pickup that grants a
// power-up pick, only the members the plug-in uses.
using System;
using UnityEngine;

public class CollectablePowerUpRequest : CollectableObject
{
    public CollectablePowerUpRequest() { }
    public CollectablePowerUpRequest(IntPtr pointer) : base(pointer) { }
}
