// Stand-in for the game's WorldSpaceObjectFollower (Assembly-CSharp): keeps the floating sprites and
// texts over characters in place; only the members the plug-in uses.
using System;
using UnityEngine;

public class WorldSpaceObjectFollower : MonoBehaviour
{
    public WorldSpaceObjectFollower() { }
    public WorldSpaceObjectFollower(IntPtr pointer) : base(pointer) { }

    public Camera WorldUICamera;

    public void OnUpdate() { }
}
