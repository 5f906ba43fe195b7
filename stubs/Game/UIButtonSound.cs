// Stand-in for the game's UIButtonSound (Assembly-CSharp): the sound a UI button plays; only the
// members the plug-in uses.
using System;
using UnityEngine;

public class UIButtonSound : MonoBehaviour
{
    public UIButtonSound() { }
    public UIButtonSound(IntPtr pointer) : base(pointer) { }

    public string soundEvent = "";
}
