// Stand-in for the game's PhysicalComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class PhysicalComponent : MonoBehaviour
{
    public PhysicalComponent() { }
    public PhysicalComponent(IntPtr pointer) : base(pointer) { }

    public Collider Collider;
    public float ColliderRadius;
    public Rigidbody Rigidbody;
}
