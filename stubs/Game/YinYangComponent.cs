// Stand-in for the game's YinYangComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class YinYangComponent : MonoBehaviour
{
    public YinYangComponent() { }
    public YinYangComponent(IntPtr pointer) : base(pointer) { }

    public void CollectOrb(bool isWhiteOrb) { }
    public void GenerateLoot() { }
}
