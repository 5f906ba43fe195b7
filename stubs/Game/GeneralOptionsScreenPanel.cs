// Stand-in for the options screen's General page (Assembly-CSharp): only the members the plug-in
// uses.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GeneralOptionsScreenPanel : MonoBehaviour
{
    public GeneralOptionsScreenPanel() { }
    public GeneralOptionsScreenPanel(IntPtr pointer) : base(pointer) { }

    public OptionsCheckboxItem AutoLevelUpItem;
    public Sprite CheckboxSelectedSprite;
    public Sprite CheckboxUnselectedSprite;
    public Slider CooldownSlider;
    public TextMeshProUGUI CooldownLabel;
    public TooltipReferences CooldownTooltip;
}
