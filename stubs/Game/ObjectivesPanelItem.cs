// Stand-in for the game's ObjectivesPanelItem (Assembly-CSharp): one line of the objectives panel;
// only the members the plug-in uses.
using System;
using UnityEngine;

public class ObjectivesPanelItem : MonoBehaviour
{
    public ObjectivesPanelItem() { }
    public ObjectivesPanelItem(IntPtr pointer) : base(pointer) { }

    public ObjectiveBase ReferenceObjective;
}
