// Stand-in for the game's CrosshairPanelReferences (Assembly-CSharp): the crosshair drawn on the
// screen; only the members the plug-in uses.
using System;
using UnityEngine;

public class CrosshairPanelReferences : MonoBehaviour
{
    public CrosshairPanelReferences() { }
    public CrosshairPanelReferences(IntPtr pointer) : base(pointer) { }

    public RectTransform CrosshairSprite;
    public Material CursorMaterial;
    public Material CursorMatInstance;
}
