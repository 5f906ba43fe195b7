// Stand-in for the game's LabelReferences (Assembly-CSharp): a text label and the kind of font it
// takes; only the members the plug-in uses.
using System;
using UnityEngine;

public class LabelReferences : MonoBehaviour
{
    public LabelReferences() { }
    public LabelReferences(IntPtr pointer) : base(pointer) { }

    public FontType Type;
}
