// Stand-in for the game's VisibilityInformationPanel (Assembly-CSharp): an information hint shown over
// a match; only the members the plug-in uses.
using System;
using GameSmithing;
using UnityEngine;

public class VisibilityInformationPanel : MonoBehaviour
{
    public VisibilityInformationPanel() { }
    public VisibilityInformationPanel(IntPtr pointer) : base(pointer) { }

    public UIDeltaTimeAnimationGroup AnimationGroup;
}
