// Stand-in for one map of the game's normal-mode map list (Assembly-CSharp): only the members the
// plug-in uses.
using System;
using UnityEngine;

public class LevelSelectionMapItem : MonoBehaviour
{
    public LevelSelectionMapItem() { }
    public LevelSelectionMapItem(IntPtr pointer) : base(pointer) { }

    public string MapId;

    // Pressing a map selects it in the list it sits in.
    public void OnSelectPressed()
    {
        var module = GetComponentInParent<LevelSelectionModule>();
        if (module != null) module.SelectedMapItem = this;
    }
}
