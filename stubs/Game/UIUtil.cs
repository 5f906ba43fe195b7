// Stand-in for the game's UIUtil (Assembly-CSharp): the tooltip helpers; only the members the plug-in
// uses. A shown tooltip is kept by its owner.
using System.Collections.Generic;

public static class UIUtil
{
    // The text each owner's tooltip shows.
    private static readonly Dictionary<TooltipReferences, string> _shown = new();

    // Whether the owner's tooltip may show now: it is active and, when asked, the pointer or the
    // selection is on it.
    public static bool CheckShouldShowTooltip(TooltipReferences tooltip, bool checkSelection) =>
        tooltip != null && tooltip.isActiveAndEnabled;

    public static void ShowTooltipAlreadyLocalized(TooltipReferences tooltip, string text)
    {
        if (tooltip != null) _shown[tooltip] = text;
    }

    public static void ForceRemoveTooltip(TooltipReferences tooltip)
    {
        if (tooltip != null) _shown.Remove(tooltip);
    }

    /// <summary>The text the owner's tooltip shows, or null when none is shown.</summary>
    public static string ShownText(TooltipReferences tooltip) => tooltip != null && _shown.TryGetValue(tooltip, out var text) ? text : null;
}
