// Stand-in for the game's OverheadCombatTextPanelManager (Assembly-CSharp): where the game asks for
// floating combat text over a transform; only the members the plug-in uses.
using UnityEngine;

public static class OverheadCombatTextPanelManager
{
    public static void RequestCombatText(CombatTextType type, Transform transform) { }

    public static void RequestCombatTextWithString(CombatTextType type, Transform transform, string text, bool isCritical) { }
}
