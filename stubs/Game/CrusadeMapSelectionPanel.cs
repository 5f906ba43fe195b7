// Stand-in for the game's CrusadeMapSelectionPanel (Assembly-CSharp): the crusade's choice of the next
// map; only the members the plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

public class CrusadeMapSelectionPanel : MonoBehaviour
{
    public CrusadeMapSelectionPanel() { }
    public CrusadeMapSelectionPanel(IntPtr pointer) : base(pointer) { }

    public List<CrusadeMapSelectionItem> Items = new List<CrusadeMapSelectionItem>();
    public List<MapDefinition> _mapOptionsBucket = new List<MapDefinition>();
    public CrusadeData CrusadeData;
    public bool IsOpen;
    public string RequestedSceneLoadForMapId;

    public void Open(CrusadeData crusadeData, bool reroll)
    {
        CrusadeData = crusadeData;
        IsOpen = true;
    }

    public void Close() => IsOpen = false;

    public void FillOptions() { }

    public void OnRerollPressed() { }

    public void OnPressPrimordialTeleport() { }
}
