// Stand-in for the game's boss presentation panel (Assembly-CSharp): the card naming a boss as it
// enters; only the members the plug-in uses.
using System;
using GameSmithing;
using UnityEngine;

public class BossPresentationPanelReferences : MonoBehaviour
{
    public BossPresentationPanelReferences() { }
    public BossPresentationPanelReferences(IntPtr pointer) : base(pointer) { }

    public UIDeltaTimeAnimationGroup Animation;
}
