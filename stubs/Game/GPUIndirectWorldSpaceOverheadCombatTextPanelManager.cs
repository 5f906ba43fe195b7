// Stand-in for the game's panel drawing floating combat text by indirect drawing (Assembly-CSharp):
// only the members the plug-in uses.
using System;
using UnityEngine;

public class GPUIndirectWorldSpaceOverheadCombatTextPanelManager : MonoBehaviour
{
    public GPUIndirectWorldSpaceOverheadCombatTextPanelManager() { }
    public GPUIndirectWorldSpaceOverheadCombatTextPanelManager(IntPtr pointer) : base(pointer) { }

    public int MaxCharacterCountPerText;
}
