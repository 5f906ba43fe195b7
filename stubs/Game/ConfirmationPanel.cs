// Stand-in for the game's ConfirmationPanel (Assembly-CSharp): the yes/no question box of the menus;
// only the members the plug-in uses.
using System;
using UnityEngine;

public class ConfirmationPanel : MonoBehaviour
{
    public ConfirmationPanel() { }
    public ConfirmationPanel(IntPtr pointer) : base(pointer) { }

    public void Open(string titleKey, string descriptionKey, string confirmKey, string cancelKey) { }
}
