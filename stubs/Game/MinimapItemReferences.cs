// Stand-in for the game's MinimapItemReferences (Assembly-CSharp): the picture of one minimap icon;
// only the members the plug-in uses.
using System;
using UnityEngine;

public class MinimapItemReferences : MonoBehaviour
{
    public MinimapItemReferences() { }
    // A wrapper made from the pointer of an existing icon reads that icon's fields, as an IL2CPP
    // wrapper does.
    public MinimapItemReferences(IntPtr pointer) : base(pointer)
    {
        if (FromPointer(pointer) is MinimapItemReferences same && !ReferenceEquals(same, this))
            RectTransform = same.RectTransform;
    }

    public RectTransform RectTransform;
}
