// Stand-in for the game's TrackerComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class TrackerComponent : MonoBehaviour
{
    public TrackerComponent() { }
    public TrackerComponent(IntPtr pointer) : base(pointer) { }
}
