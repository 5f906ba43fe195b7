// Stand-in for the game's CrusadeMapSelectionItem (Assembly-CSharp): one map offered by the crusade's
// map choice; only the members the plug-in uses.
using System;
using UnityEngine;

public class CrusadeMapSelectionItem : MonoBehaviour
{
    public CrusadeMapSelectionItem() { }
    public CrusadeMapSelectionItem(IntPtr pointer) : base(pointer) { }

    public string MapId;
    public LocalizedLabel MapTitleLabel;

    public void Setup(MapDefinition mapDefinition) => MapId = mapDefinition?.MapId;

    public void OnPressed() { }
}
