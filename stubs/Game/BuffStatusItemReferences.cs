// Stand-in for one buff icon of the game's overhead health bar (Assembly-CSharp): only the members the
// plug-in uses.
using System;
using UnityEngine;

public class BuffStatusItemReferences : MonoBehaviour
{
    public BuffStatusItemReferences() { }
    public BuffStatusItemReferences(IntPtr pointer) : base(pointer) { }

    public BuffStatusType Type;
    public SpriteRenderer IconSpriteRenderer;
}
