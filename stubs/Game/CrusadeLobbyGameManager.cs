// Stand-in for the game's CrusadeLobbyGameManager (Assembly-CSharp): the crusade fortress's manager,
// only the members the plug-in uses.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

public class CrusadeLobbyGameManager : MonoBehaviour
{
    public CrusadeLobbyGameManager() { }
    public CrusadeLobbyGameManager(IntPtr pointer) : base(pointer) { }

    public CrusadeData _crusadeData;
    public bool _isGameModeStart;
    public bool _bloodRunesActive;
    public Il2CppReferenceArray<TitanBloodRune> TitanBloodRunes;
    public GameObject UnstablePortalTrigger;
    public GameObject PrimordialPortalObject;

    public void OnPlayerEnterUnstablePortal() { }
    public void OnPlayerEnterPrimordialPortal() { }
}
