// Stand-in for the game's WorldSpaceOverheadCombatTextItemReferences (Assembly-CSharp): one floating
// combat text; only the members the plug-in uses.
using System;
using UnityEngine;

public class WorldSpaceOverheadCombatTextItemReferences : MonoBehaviour
{
    public WorldSpaceOverheadCombatTextItemReferences() { }
    public WorldSpaceOverheadCombatTextItemReferences(IntPtr pointer) : base(pointer) { }

    public Vector3 TransformToFollowPosition;
    // Seconds the number has left on screen.
    public float TimeRemaining;
}
