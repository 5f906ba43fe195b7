// Stand-in for the game's InteractableGuardedRewardObject (Assembly-CSharp): a chest with guardians,
// only the members the plug-in uses.
using System;
using UnityEngine;

public class InteractableGuardedRewardObject : InteractableRewardObject
{
    public InteractableGuardedRewardObject() { }
    public InteractableGuardedRewardObject(IntPtr pointer) : base(pointer) { }

    public void Setup(int tier) { }

    // Spawning is the game's; the stand-in spawns nothing.
    public void TrySpawnGuardians() { }
}
