// Stand-in for the game's StaticAIComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class StaticAIComponent : MonoBehaviour
{
    public StaticAIComponent() { }
    public StaticAIComponent(IntPtr pointer) : base(pointer) { }
}
