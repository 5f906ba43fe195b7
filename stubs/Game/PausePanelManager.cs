// Stand-in for the game's PausePanelManager (Assembly-CSharp): the Esc pause panel of a match; only
// the members the plug-in uses.
using System;
using UnityEngine;

public class PausePanelManager : MonoBehaviour
{
    public PausePanelManager() { }
    public PausePanelManager(IntPtr pointer) : base(pointer) { }

    public bool IsPaused;

    public void OnRestartPressed() { }
}
