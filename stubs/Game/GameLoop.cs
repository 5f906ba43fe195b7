// Stand-in for the game's GameLoop (Assembly-CSharp): the behaviour whose per-frame messages drive
// the game; the plug-in patches them. Only the members the plug-in uses.
using System;
using UnityEngine;

public class GameLoop : MonoBehaviour
{
    public GameLoop() { }
    public GameLoop(IntPtr pointer) : base(pointer) { }

    public void Update() { }
    public void LateUpdate() { }
    public void FixedUpdate() { }
}
