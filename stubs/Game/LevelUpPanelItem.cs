// Stand-in for the game's LevelUpPanelItem (Assembly-CSharp): one option card of the level-up popup;
// only the members the plug-in uses.
using System;
using UnityEngine;
using UnityEngine.UI;

public class LevelUpPanelItem : MonoBehaviour
{
    public LevelUpPanelItem() { }
    public LevelUpPanelItem(IntPtr pointer) : base(pointer) { }

    public Image Icon;
    public Image IconRarity;
    public Button Button;
    public bool Selected;

    public void Setup() { }
}
