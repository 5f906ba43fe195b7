// Stand-in for the game's MapSelectionScreenPanel (Assembly-CSharp): the menu's map page, holding one
// sub-panel per game mode; only the members the plug-in uses.
using System;
using UnityEngine;

public class MapSelectionScreenPanel : MonoBehaviour
{
    public MapSelectionScreenPanel() { }
    public MapSelectionScreenPanel(IntPtr pointer) : base(pointer) { }

    public MapSelectionSurvivorsScreenPanel SurvivorsScreenPanel;
    public GameModes CurrentSelectedGameMode;
    public GameObject FightAvailableHolder;
    public bool FightPressed;

    public void SelectGameMode(GameModes gameMode) => CurrentSelectedGameMode = gameMode;

    public void OnFightPressed() => FightPressed = true;

    public void OnUpdate() { }

    public void Close() { }
}
