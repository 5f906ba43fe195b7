// Stand-in for the game's AncestralRitualComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class AncestralRitualComponent : MonoBehaviour
{
    public bool _isPaused;
    public AncestralRitualPyreReferences _pyreInstance;
    public int _currentAmountOfEvolutions;
    public int _totalFlamesCollected;

    public AncestralRitualComponent() { }
    public AncestralRitualComponent(IntPtr pointer) : base(pointer) { }

    public void StartAscension() { _isPaused = false; }
    public void ActivateAscension() { }
    public void FinishOrClearAscension() { }
}
