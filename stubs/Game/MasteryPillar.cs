// Stand-in for the game's MasteryPillar (Assembly-CSharp): a pillar of the mastery arena, only the
// members the plug-in uses.
using System;
using UnityEngine;

public class MasteryPillar : MonoBehaviour
{
    public MasteryPillar() { }
    public MasteryPillar(IntPtr pointer) : base(pointer) { }

    public MasteryGameManager GameManager;
    public bool Destroyed;
}
