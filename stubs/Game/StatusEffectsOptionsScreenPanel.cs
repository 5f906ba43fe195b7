// Stand-in for the options screen's Status Effects page (Assembly-CSharp): the plug-in only reads its
// rows.
using System;
using UnityEngine;

public class StatusEffectsOptionsScreenPanel : MonoBehaviour
{
    public StatusEffectsOptionsScreenPanel() { }
    public StatusEffectsOptionsScreenPanel(IntPtr pointer) : base(pointer) { }
}
