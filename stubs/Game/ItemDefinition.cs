// Stand-in for the game's ItemDefinition (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class ItemDefinition : ScriptableObject
{
    public ItemDefinition() { }
    public ItemDefinition(IntPtr pointer) : base(pointer) { }

    public ItemId ItemId;
    public ItemType ItemType;
}
