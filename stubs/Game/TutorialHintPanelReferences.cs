// Stand-in for the game's TutorialHintPanelReferences (Assembly-CSharp): the tutorial hint shown over
// a match; only the members the plug-in uses.
using System;
using UnityEngine;

public class TutorialHintPanelReferences : MonoBehaviour
{
    public TutorialHintPanelReferences() { }
    public TutorialHintPanelReferences(IntPtr pointer) : base(pointer) { }

    public bool IsOpen;
}
