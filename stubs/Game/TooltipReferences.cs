// Stand-in for the game's TooltipReferences (Assembly-CSharp): what shows a tooltip for a UI
// element; the plug-in only names it.
using System;
using UnityEngine;

public class TooltipReferences : MonoBehaviour
{
    public TooltipReferences() { }
    public TooltipReferences(IntPtr pointer) : base(pointer) { }
}
