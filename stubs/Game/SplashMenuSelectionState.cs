// Stand-in for the game's SplashMenuSelectionState (Assembly-CSharp): the lit state of one title
// screen button and where the title's cursor goes for it; only the members the plug-in uses.
using System;
using UnityEngine;
using UnityEngine.EventSystems;

public class SplashMenuSelectionState : MonoBehaviour
{
    public SplashMenuSelectionState() { }
    public SplashMenuSelectionState(IntPtr pointer) : base(pointer) { }

    public bool IsSelected;
    public bool IsHighlighted;
    public Vector2 CursorTargetPosition;

    public void OnSelect(BaseEventData eventData) => IsSelected = true;
}
