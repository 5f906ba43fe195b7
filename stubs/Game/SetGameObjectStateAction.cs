// Stand-in for the game's SetGameObjectStateAction (Assembly-CSharp): a step of a scripted boss
// sequence that switches an object on or off, only the members the plug-in uses.
using System;
using UnityEngine;

public class SetGameObjectStateAction : MonoBehaviour
{
    public SetGameObjectStateAction() { }
    public SetGameObjectStateAction(IntPtr pointer) : base(pointer) { }

    public GameObject TargetGameObject;
}
