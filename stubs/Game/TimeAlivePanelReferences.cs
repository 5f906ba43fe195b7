// Stand-in for the game's TimeAlivePanelReferences (Assembly-CSharp): the HUD's match timer, endless level and
// crusade intensity mark; only the members the plug-in uses.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TimeAlivePanelReferences : MonoBehaviour
{
    public TimeAlivePanelReferences() { }
    public TimeAlivePanelReferences(IntPtr pointer) : base(pointer) { }

    public GameObject CrusadersIntensityHolder;
    public Image CrusadersIntensityIcon;
    public Image CrusadersIntensityIconWithValue;
    public TextMeshProUGUI CrusadersIntensityLabel;
    public TextMeshProUGUI EndlessLabel;
}
