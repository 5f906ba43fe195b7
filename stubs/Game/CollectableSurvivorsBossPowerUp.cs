// Stand-in for the game's CollectableSurvivorsBossPowerUp (Assembly-CSharp): only the members the
// plug-in uses.
using System;
using UnityEngine;

public class CollectableSurvivorsBossPowerUp : CollectableObject
{
    public CollectableSurvivorsBossPowerUp() { }
    public CollectableSurvivorsBossPowerUp(IntPtr pointer) : base(pointer) { }
}
