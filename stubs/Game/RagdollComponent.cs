// Stand-in for the game's RagdollComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class RagdollComponent : MonoBehaviour
{
    public RagdollComponent() { }
    public RagdollComponent(IntPtr pointer) : base(pointer) { }

    public bool Ragdolled;
    public bool ImmuneToRagdollEffect;
    public Transform RagdollRootBone;
    public void SetToRagdoll(float duration, bool penetrateSoftImmunity) { Ragdolled = true; }
    public void SetToAnimator() { Ragdolled = false; }
}
