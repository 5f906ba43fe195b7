// Stand-in for the map list of the game's normal-mode map page (Assembly-CSharp): only the members the
// plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

public class LevelSelectionModule : MonoBehaviour
{
    public LevelSelectionModule() { }
    public LevelSelectionModule(IntPtr pointer) : base(pointer) { }

    public List<LevelSelectionMapItem> MapItems = new List<LevelSelectionMapItem>();
    public LevelSelectionMapItem SelectedMapItem;
}
