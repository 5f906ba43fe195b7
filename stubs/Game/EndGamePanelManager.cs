// Stand-in for the game's EndGamePanelManager (Assembly-CSharp): the end-of-match screen; only the
// members the plug-in uses.
using System;
using GameSmithing;
using UnityEngine;

public class EndGamePanelManager : MonoBehaviour
{
    public EndGamePanelManager() { }
    public EndGamePanelManager(IntPtr pointer) : base(pointer) { }

    public UIDeltaTimeAnimationGroup AnimationGroup;
    public bool EndingScreenTriggered;
    public bool RequestedGoToMenu;

    // Restart asks for the run's scene to load again.
    public void OnRestartPressed() => RequestedGoToMenu = true;
}
