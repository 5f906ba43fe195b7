// Stand-in for the game's PowerUpData (Assembly-CSharp): one power-up card, only the members the
// plug-in uses.
using System;
using UnityEngine;

public class PowerUpData : ScriptableObject
{
    public PowerUpData() { }
    public PowerUpData(IntPtr pointer) : base(pointer) { }

    public string Id;
}
