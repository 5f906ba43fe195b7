// Stand-in for the game's CursedShrineShrine (Assembly-CSharp): the shrine a cursed-shrine hero
// places, only the members the plug-in uses.
using System;
using UnityEngine;

public class CursedShrineShrine : MonoBehaviour
{
    public CursedShrineShrine() { }
    public CursedShrineShrine(IntPtr pointer) : base(pointer) { }

    public void OnTriggerEnter(Collider other) { }
    public void OnTriggerStay(Collider other) { }
    public void OnTriggerExit(Collider other) { }
}
