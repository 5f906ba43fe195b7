// Stand-in for the game's CursedShrineToriiGate (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class CursedShrineToriiGate : MonoBehaviour
{
    public CursedShrineToriiGate() { }
    public CursedShrineToriiGate(IntPtr pointer) : base(pointer) { }

    public void OnTriggerEnter(Collider other) { }
}
