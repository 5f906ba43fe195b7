// Stand-in for the game's PlayerHealthBarPanelReferences (Assembly-CSharp): the HUD's health bar of
// the local player; only the members the plug-in uses.
using System;
using UnityEngine;

public class PlayerHealthBarPanelReferences : MonoBehaviour
{
    public PlayerHealthBarPanelReferences() { }
    public PlayerHealthBarPanelReferences(IntPtr pointer) : base(pointer) { }

    public CanvasGroup BuffStatusCanvasGroup;
    public CanvasGroup AbnormalStatusCanvasGroup;
}
