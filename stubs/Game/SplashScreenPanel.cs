// Stand-in for the game's SplashScreenPanel (Assembly-CSharp): the title screen with its buttons; only
// the members the plug-in uses.
using System;
using UnityEngine;
using UnityEngine.UI;

public class SplashScreenPanel : MonoBehaviour
{
    public SplashScreenPanel() { }
    public SplashScreenPanel(IntPtr pointer) : base(pointer) { }

    public Button PlayButton;
    public SplashMenuSelectionState StartGameButton;
    public SplashMenuSelectionState OptionsButton;
    public SplashMenuSelectionState CreditsButton;
    public SplashMenuSelectionState QuitButton;
    public RectTransform SelectedItemIndicator;

    public void Open() { }
}
