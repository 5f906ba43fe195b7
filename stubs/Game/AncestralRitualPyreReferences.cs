// Stand-in for the game's AncestralRitualPyreReferences (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class AncestralRitualPyreReferences : MonoBehaviour
{
    public AncestralRitualPyreReferences() { }
    public AncestralRitualPyreReferences(IntPtr pointer) : base(pointer) { }

    public void Appear() { }
}
