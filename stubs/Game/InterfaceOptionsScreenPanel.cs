// Stand-in for the options screen's Interface page (Assembly-CSharp): only the members the plug-in
// uses.
using System;
using TMPro;
using UnityEngine;

public class InterfaceOptionsScreenPanel : MonoBehaviour
{
    public InterfaceOptionsScreenPanel() { }
    public InterfaceOptionsScreenPanel(IntPtr pointer) : base(pointer) { }

    public TMP_Dropdown MinimapScreenPositionDropdown;
    public TooltipReferences MinimapScreenPositionTooltip;
}
