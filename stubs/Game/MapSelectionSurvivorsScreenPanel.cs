// Stand-in for the game's MapSelectionSurvivorsScreenPanel (Assembly-CSharp): the map page of the
// normal mode; only the members the plug-in uses.
using System;
using UnityEngine;

public class MapSelectionSurvivorsScreenPanel : MonoBehaviour
{
    public MapSelectionSurvivorsScreenPanel() { }
    public MapSelectionSurvivorsScreenPanel(IntPtr pointer) : base(pointer) { }

    public LevelSelectionModule LevelSelectionModule;
    // Whether Fight may start a run from this page.
    public bool IsAvailable;

    public bool OnFightPressed() => IsAvailable;
}
