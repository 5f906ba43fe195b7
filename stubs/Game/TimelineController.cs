// Stand-in for the game's TimelineController (Assembly-CSharp): the player of cutscene timelines,
// only the members the plug-in uses.
using System;
using UnityEngine;

public class TimelineController : MonoBehaviour
{
    public TimelineController() { }
    public TimelineController(IntPtr pointer) : base(pointer) { }

    /// <summary>True while a timeline is playing.</summary>
    public static bool HasReference { get; set; }

    // Skipping ends the playing timeline.
    public static void SkipTimeline() => HasReference = false;
}
