// Stand-in for the game's SteamManager (Assembly-CSharp): the behaviour that starts and stops Steam,
// only the members the plug-in uses.
using System;
using UnityEngine;

public class SteamManager : MonoBehaviour
{
    public SteamManager() { }
    public SteamManager(IntPtr pointer) : base(pointer) { }

    public static bool Initialized { get; set; }

    public void OnApplicationQuit() => Initialized = false;
}
