// Stand-in for the game's StatueComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class StatueComponent : MonoBehaviour
{
    public StatueComponent() { }
    public StatueComponent(IntPtr pointer) : base(pointer) { }
}
