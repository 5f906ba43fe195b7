// Stand-in for the game's CharacterScreenPanel (Assembly-CSharp): the menu's hero list; only the
// members the plug-in uses.
using System;
using UnityEngine;

public class CharacterScreenPanel : MonoBehaviour
{
    public CharacterScreenPanel() { }
    public CharacterScreenPanel(IntPtr pointer) : base(pointer) { }

    public bool SelectPressed;
    public CharactersType CurrentlyInspectedCharacterId;

    public void OnUpdate() { }
}
