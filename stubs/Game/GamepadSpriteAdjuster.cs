// Stand-in for the game's GamepadSpriteAdjuster (Assembly-CSharp): an image showing the gamepad button
// of an input action; only the members the plug-in uses.
using System;
using UnityEngine;
using UnityEngine.UI;

public class GamepadSpriteAdjuster : MonoBehaviour
{
    public GamepadSpriteAdjuster() { }
    public GamepadSpriteAdjuster(IntPtr pointer) : base(pointer) { }

    public Image Image;
    public string Action;
}
