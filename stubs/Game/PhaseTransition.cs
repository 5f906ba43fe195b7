// Stand-in for the game's PhaseTransition (Assembly-CSharp): one scripted phase change of a boss,
// only the members the plug-in uses.
using System;
using UnityEngine;

public class PhaseTransition : MonoBehaviour
{
    public PhaseTransition() { }
    public PhaseTransition(IntPtr pointer) : base(pointer) { }

    public PhaseTransitionState State { get; set; }

    public void StartAction() { }
}
