// Stand-in for the game's PowerUpsComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class PowerUpsComponent : MonoBehaviour
{
    public PowerUpsComponent() { }
    public PowerUpsComponent(IntPtr pointer) : base(pointer) { }

    public Il2CppSystem.Collections.Generic.List<string> AddedPowerUps = new();
}
