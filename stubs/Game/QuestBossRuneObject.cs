// Stand-in for the game's QuestBossRuneObject (Assembly-CSharp): a rune lit by the currency pickup it
// expects, only the members the plug-in uses.
using System;
using UnityEngine;

public class QuestBossRuneObject : MonoBehaviour
{
    public QuestBossRuneObject() { }
    public QuestBossRuneObject(IntPtr pointer) : base(pointer) { }

    public bool Activated;
    public GameObject RuneActiveVisual;
    public PlayerProfileCurrencies ExpectedValue;
}
