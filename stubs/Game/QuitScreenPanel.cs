// Stand-in for the game's QuitScreenPanel (Assembly-CSharp): the quit question of the main menu; only
// the members the plug-in uses.
using System;
using GameSmithing;
using UnityEngine;

public class QuitScreenPanel : MonoBehaviour
{
    public QuitScreenPanel() { }
    public QuitScreenPanel(IntPtr pointer) : base(pointer) { }

    public UIDeltaTimeAnimationGroup AnimationGroup;

    public void Open() { }
}
