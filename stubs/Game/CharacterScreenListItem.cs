// Stand-in for the game's CharacterScreenListItem (Assembly-CSharp): one hero of the menu's hero list;
// only the members the plug-in uses.
using System;
using UnityEngine;
using UnityEngine.UI;

public class CharacterScreenListItem : MonoBehaviour
{
    public CharacterScreenListItem() { }
    public CharacterScreenListItem(IntPtr pointer) : base(pointer) { }

    public CharactersType CharacterId;
    public Image CharacterIcon;
    public Button CharacterButton;
}
