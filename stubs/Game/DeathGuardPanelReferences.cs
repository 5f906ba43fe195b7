// Stand-in for the game's DeathGuardPanelReferences (Assembly-CSharp): the HUD's death guard
// counter; the plug-in only names it.
using System;
using UnityEngine;

public class DeathGuardPanelReferences : MonoBehaviour
{
    public DeathGuardPanelReferences() { }
    public DeathGuardPanelReferences(IntPtr pointer) : base(pointer) { }
}
