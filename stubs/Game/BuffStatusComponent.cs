// Stand-in for the game's BuffStatusComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class BuffStatusComponent : MonoBehaviour
{
    public BuffStatusComponent() { }
    public BuffStatusComponent(IntPtr pointer) : base(pointer) { }

    public void Recycle() { }
}
