// Stand-in for the game's MinimapPanelReferences (Assembly-CSharp): the minimap panel, in its corner
// or expanded; only the members the plug-in uses.
using System;
using UnityEngine;
using UnityEngine.UI;

public class MinimapPanelReferences : MonoBehaviour
{
    public MinimapPanelReferences() { }
    public MinimapPanelReferences(IntPtr pointer) : base(pointer) { }

    public CanvasGroup CanvasGroup;
    public Image MinimapImage;
    public RectTransform CornerHolder;
    public RectTransform CenterHolder;
    public RectTransform MinimapIconHolderLowPriority;
    public RectTransform MinimapIconHolderHighPriority;
    public RectTransform MinimapIconHolderPlayerPriority;
}
