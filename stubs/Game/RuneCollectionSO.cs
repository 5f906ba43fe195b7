// Stand-in for the game's rune collection behind Global.RuneCollection (Assembly-CSharp): only the
// members the plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

public class RuneCollectionSO : ScriptableObject
{
    public RuneCollectionSO() { }
    public RuneCollectionSO(IntPtr pointer) : base(pointer) { }

    public Dictionary<string, RuneDefinitionSO> RunesById = new();

    public RuneDefinitionSO GetRuneById(string runeId) => runeId != null && RunesById.TryGetValue(runeId, out var r) ? r : null;
}
