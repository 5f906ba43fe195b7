// Stand-in for the game's OptionsCheckboxItem (Assembly-CSharp): one checkbox row of the options
// screen; only the members the plug-in uses.
using System;
using UnityEngine;
using UnityEngine.UI;

public class OptionsCheckboxItem : MonoBehaviour
{
    public OptionsCheckboxItem() { }
    public OptionsCheckboxItem(IntPtr pointer) : base(pointer) { }

    public Image Checkbox;
    public TooltipReferences Tooltip;
}
