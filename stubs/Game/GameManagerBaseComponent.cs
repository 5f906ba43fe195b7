// Stand-in for the game's GameManagerBaseComponent (Assembly-CSharp): the base of the game
// manager's per-match components (spawners and the like), only the members the plug-in uses.
using System;
using UnityEngine;

public class GameManagerBaseComponent : MonoBehaviour
{
    public GameManagerBaseComponent() { }
    public GameManagerBaseComponent(IntPtr pointer) : base(pointer) { }

    public bool _isActive;

    public virtual void Setup() { }
    public virtual void OnUpdate() { }
}
