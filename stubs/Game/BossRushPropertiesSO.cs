// Stand-in for the game's boss-rush properties behind Global.BossRushProperties (Assembly-CSharp): only
// the members the plug-in uses.
using System;
using UnityEngine;

public class BossRushPropertiesSO : ScriptableObject
{
    public BossRushPropertiesSO() { }
    public BossRushPropertiesSO(IntPtr pointer) : base(pointer) { }

    public string BossRushMapId;
}
