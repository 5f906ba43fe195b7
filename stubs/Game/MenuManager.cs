// Stand-in for the game's MenuManager (Assembly-CSharp): the main menu scene's manager, opening and
// closing the menu's states; only the members the plug-in uses.
using System;
using UnityEngine;

public class MenuManager : MonoBehaviour
{
    public MenuManager() { }
    public MenuManager(IntPtr pointer) : base(pointer) { }

    public MainMenuPanel MainMenuPanel;

    public void Awake() { }

    public void OpenState(MainMenuState state)
    {
        if (MainMenuPanel != null) MainMenuPanel.CurrentState = state;
    }

    public void CloseState(MainMenuState state) { }
}
