// Stand-in for the game's BossPrefabs (Assembly-CSharp): one boss kind with its prefab paths, only
// the members the plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;

public class BossPrefabs : Il2CppSystem.Object
{
    public BossPrefabs() { }

    public string BossNameId;
    public List<string> Prefabs = new List<string>();
}
