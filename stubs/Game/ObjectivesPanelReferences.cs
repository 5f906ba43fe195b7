// Stand-in for the game's ObjectivesPanelReferences (Assembly-CSharp): the HUD's objectives panel, one
// line per tracked objective; only the members the plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

public class ObjectivesPanelReferences : MonoBehaviour
{
    public ObjectivesPanelReferences() { }
    public ObjectivesPanelReferences(IntPtr pointer) : base(pointer) { }

    public List<ObjectivesPanelItem> ActiveItems = new List<ObjectivesPanelItem>();

    // A line for the objective under the panel.
    public void TrackObjective(ObjectiveBase objective)
    {
        var go = new GameObject("ObjectiveItem");
        go.transform.SetParent(transform, false);
        var item = go.AddComponent<ObjectivesPanelItem>();
        item.ReferenceObjective = objective;
        ActiveItems.Add(item);
    }
}
