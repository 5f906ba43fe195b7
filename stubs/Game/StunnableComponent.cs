// Stand-in for the game's StunnableComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class StunnableComponent : MonoBehaviour
{
    public StunnableComponent() { }
    public StunnableComponent(IntPtr pointer) : base(pointer) { }

    public bool Stunned;
    public void SetToRagdoll(float duration, bool penetrateSoftImmunity) { Stunned = true; }
}
