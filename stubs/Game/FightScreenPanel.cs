// Stand-in for the game's FightScreenPanel (Assembly-CSharp): the menu's hero page with its Fight
// button; only the members the plug-in uses.
using System;
using UnityEngine;
using UnityEngine.UI;

public class FightScreenPanel : MonoBehaviour
{
    public FightScreenPanel() { }
    public FightScreenPanel(IntPtr pointer) : base(pointer) { }

    public Selectable FightButtonSelectable;
    public bool FightPressed;

    public void Open() { }

    public void Close() { }

    public void OnFightPressed() => FightPressed = true;

    public void OnUpdate() { }
}
