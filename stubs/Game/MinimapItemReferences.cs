// Stand-in for the game's MinimapItemReferences (Assembly-CSharp): the picture of one minimap icon;
// only the members the plug-in uses.
using System;
using UnityEngine;

public class MinimapItemReferences : MonoBehaviour
{
    public MinimapItemReferences() { }
    public MinimapItemReferences(IntPtr pointer) : base(pointer) { }

    public RectTransform RectTransform;
}
