// Stand-in for the game's MapSelectionMasteryScreenPanel (Assembly-CSharp): the map page of the
// mastery mode; only the members the plug-in uses.
using System;
using UnityEngine;

public class MapSelectionMasteryScreenPanel : MonoBehaviour
{
    public MapSelectionMasteryScreenPanel() { }
    public MapSelectionMasteryScreenPanel(IntPtr pointer) : base(pointer) { }

    public MasteryConfigSO _masteryConfig;
    // Whether Fight may start a run from this page.
    public bool IsAvailable;

    public bool OnFightPressed() => IsAvailable;

    public void SetDifficulty() { }
}
