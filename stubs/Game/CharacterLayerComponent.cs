// Stand-in for the game's CharacterLayerComponent (Assembly-CSharp): only the members the plug-in uses. It moves a body between the alive and dead layers.
using System;
using UnityEngine;

public class CharacterLayerComponent : MonoBehaviour
{
    public CharacterLayerComponent() { }
    public CharacterLayerComponent(IntPtr pointer) : base(pointer) { }

    public string TargetAliveLayer = "";
    public string TargetDeadLayer = "";
    public bool OnDeathCalled;
}
