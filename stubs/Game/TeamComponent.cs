// Stand-in for the game's TeamComponent (Assembly-CSharp): the team an entity is on.
using System;
using UnityEngine;

public class TeamComponent : MonoBehaviour
{
    public TeamComponent() { }
    public TeamComponent(IntPtr pointer) : base(pointer) { }
    public Team Team;
}
