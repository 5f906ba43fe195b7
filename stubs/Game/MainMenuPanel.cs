// Stand-in for the game's MainMenuPanel (Assembly-CSharp): the main menu's button bar; only the
// members the plug-in uses.
using System;
using UnityEngine;
using UnityEngine.UI;

public class MainMenuPanel : MonoBehaviour
{
    public MainMenuPanel() { }
    public MainMenuPanel(IntPtr pointer) : base(pointer) { }

    public MainMenuState CurrentState;
    public Button FightButton;
    public Button HistoryButton;
    public Sprite ButtonRegularSprite;
    public Sprite ButtonSelectedSprite;

    public void OnCharacterPressed() { }
}
