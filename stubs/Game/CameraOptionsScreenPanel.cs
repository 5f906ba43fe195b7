// Stand-in for the game's CameraOptionsScreenPanel (Assembly-CSharp): the options screen's Camera page;
// only the members the plug-in uses.
using System;
using UnityEngine;
using UnityEngine.UI;

public class CameraOptionsScreenPanel : MonoBehaviour
{
    public CameraOptionsScreenPanel() { }
    public CameraOptionsScreenPanel(IntPtr pointer) : base(pointer) { }

    public Image KeyboardButtonImage;
    public Sprite SelectedButtonSprite;
    public Sprite UnselectedButtonSprite;
}
