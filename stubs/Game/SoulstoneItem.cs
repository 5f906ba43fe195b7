// Stand-in for the game's SoulstoneItem (Assembly-CSharp): a currency pickup and the currencies it is
// worth, only the members the plug-in uses.
using System;
using UnityEngine;

public class SoulstoneItem : ScriptableObject
{
    public SoulstoneItem() { }
    public SoulstoneItem(IntPtr pointer) : base(pointer) { }

    public PlayerProfileCurrencies SoulstoneValue;

    public void OnCollect(Entity entity) { }
}
