// Stand-in for the game's MapSelectionCrusadeScreenPanel (Assembly-CSharp): the map page of the
// crusade mode; only the members the plug-in uses.
using System;
using UnityEngine;

public class MapSelectionCrusadeScreenPanel : MonoBehaviour
{
    public MapSelectionCrusadeScreenPanel() { }
    public MapSelectionCrusadeScreenPanel(IntPtr pointer) : base(pointer) { }

    // Whether Fight may start a run from this page.
    public bool IsAvailable;

    public bool OnFightPressed() => IsAvailable;

    public bool GetIsAvailableAndUpdateAchievementLabel() => IsAvailable;

    public void SetDifficulty() { }
}
