// Stand-in for the game's VfxReferences (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class VfxReferences : MonoBehaviour
{
    public VfxReferences() { }
    public VfxReferences(IntPtr pointer) : base(pointer) { }
}
