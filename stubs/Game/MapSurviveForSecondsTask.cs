// Stand-in for the game's MapSurviveForSecondsTask (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class MapSurviveForSecondsTask : MapTask
{
    public MapSurviveForSecondsTask() { }
    public MapSurviveForSecondsTask(IntPtr pointer) : base(pointer) { }

    public bool UsePlayerBarrier;
    public CrusadePlayerBarrier _playerBarrierInstance;
}
