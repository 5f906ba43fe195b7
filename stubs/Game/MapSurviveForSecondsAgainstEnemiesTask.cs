// Stand-in for the game's MapSurviveForSecondsAgainstEnemiesTask (Assembly-CSharp): only the members
// the plug-in uses.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

public class MapSurviveForSecondsAgainstEnemiesTask : MapSurviveForSecondsTask
{
    public MapSurviveForSecondsAgainstEnemiesTask() { }
    public MapSurviveForSecondsAgainstEnemiesTask(IntPtr pointer) : base(pointer) { }

    public Il2CppSystem.Collections.Generic.List<Entity> _specialEntities = new Il2CppSystem.Collections.Generic.List<Entity>();

    public override void DoOnTrigger() { }
    public override void DoOnCompleteTask() { }
    public override void DoOnTaskCancelled() { }

    // Spawning is the game's; the stand-in spawns nothing and counts the packs asked for.
    public int SpecialSpawns;
    public void SpawnSpecialEntities(Il2CppStringArray addresses) { SpecialSpawns++; }
}
