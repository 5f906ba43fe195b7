// Stand-in for the game's ModScreenWeaponPositionPanel (Assembly-CSharp): a panel of the hero screen;
// only the members the plug-in uses.
using System;
using UnityEngine;

public class ModScreenWeaponPositionPanel : MonoBehaviour
{
    public ModScreenWeaponPositionPanel() { }
    public ModScreenWeaponPositionPanel(IntPtr pointer) : base(pointer) { }

    public void Close() { }
}
