// Stand-in for the game's InteractableAutoRewardObject (Assembly-CSharp): only the members the plug-in
// uses.
using System;
using UnityEngine;

public class InteractableAutoRewardObject : InteractableRewardObject
{
    public InteractableAutoRewardObject() { }
    public InteractableAutoRewardObject(IntPtr pointer) : base(pointer) { }

    public void Setup(int tier) { }
}
