// Stand-in for the game's RuneDefinitionSO (Assembly-CSharp): a rune; the plug-in names no member of it.
using System;
using UnityEngine;

public class RuneDefinitionSO : ScriptableObject
{
    public RuneDefinitionSO() { }
    public RuneDefinitionSO(IntPtr pointer) : base(pointer) { }
}
