// Stand-in for the game's RageComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class RageComponent : MonoBehaviour
{
    public float RageAmount { get; set; }

    public RageComponent() { }
    public RageComponent(IntPtr pointer) : base(pointer) { }

    public void GenerateRage(float amount) { RageAmount += amount; }
}
