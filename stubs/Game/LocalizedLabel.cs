// Stand-in for the game's LocalizedLabel (Assembly-CSharp): a label showing a localized string; only
// the members the plug-in uses.
using System;
using TMPro;

public class LocalizedLabel : LocalizedMonoBehaviour
{
    public LocalizedLabel() { }
    public LocalizedLabel(IntPtr pointer) : base(pointer) { }

    // Shows the text on the label's own text component.
    public void SetLocalizedString(string text)
    {
        var label = GetComponent<TMP_Text>();
        if (label != null) label.text = text;
    }
}
