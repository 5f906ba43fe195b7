// Stand-in for the game's CollectableTitanBlood (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class CollectableTitanBlood : CollectableObject
{
    public CollectableTitanBlood() { }
    public CollectableTitanBlood(IntPtr pointer) : base(pointer) { }
}
