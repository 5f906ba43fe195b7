// Stand-in for one status icon of the game's overhead health bar (Assembly-CSharp); the plug-in only
// moves it.
using System;
using UnityEngine;

public class AbnormalStatusItemReferences : MonoBehaviour
{
    public AbnormalStatusItemReferences() { }
    public AbnormalStatusItemReferences(IntPtr pointer) : base(pointer) { }
}
