// Stand-in for the game's DashChargeItem (Assembly-CSharp): one dash charge pip of the HUD; the
// plug-in only names it.
using System;
using UnityEngine;

public class DashChargeItem : MonoBehaviour
{
    public DashChargeItem() { }
    public DashChargeItem(IntPtr pointer) : base(pointer) { }
}
