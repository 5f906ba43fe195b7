// Stand-in for the game's HistoryMatchEntry (Assembly-CSharp): one line of the match history screen,
// only the members the plug-in uses.
using System;
using UnityEngine;

public class HistoryMatchEntry : MonoBehaviour
{
    public HistoryMatchEntry() { }
    public HistoryMatchEntry(IntPtr pointer) : base(pointer) { }

    public void CrusadeGameDataTooltipLazySetup() { }
    public void SetupMastery() { }
}
