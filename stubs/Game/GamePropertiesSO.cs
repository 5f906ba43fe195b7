// Stand-in for the game's properties asset behind Global.GameProperties (Assembly-CSharp): only the
// members the plug-in uses.
using System;
using UnityEngine;

public class GamePropertiesSO : ScriptableObject
{
    public GamePropertiesSO() { }
    public GamePropertiesSO(IntPtr pointer) : base(pointer) { }

    public int SurvivorsSkillSlots;
}
