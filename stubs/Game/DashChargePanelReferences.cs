// Stand-in for the game's dash charge panel of the HUD (Assembly-CSharp): only the members the
// plug-in uses.
using System;
using UnityEngine;

public class DashChargePanelReferences : MonoBehaviour
{
    public DashChargePanelReferences() { }
    public DashChargePanelReferences(IntPtr pointer) : base(pointer) { }

    public CanvasGroup CanvasGroup;
}
