// Stand-in for the type of CrusadeLobbyGameManager.TitanBloodRunes (Assembly-CSharp): a rune of the
// crusade fortress that a player lights by standing at it, only the members the plug-in uses.
using System;
using UnityEngine;

public class TitanBloodRune : MonoBehaviour
{
    public TitanBloodRune() { }
    public TitanBloodRune(IntPtr pointer) : base(pointer) { }

    public bool RuneActive;
    public bool IsBeingInteracted;
    public float _currentTimer;
    public float TimeToEnter;
}
