// Stand-in for the game's SteamManager (Assembly-CSharp): the behaviour that starts and stops Steam,
// only the members the plug-in uses. Initialized is what the host sets (the game's Awake sets it from
// SteamAPI.Init); while it is set, each frame pumps Steam's callbacks as the game's Update does.
using System;
using UnityEngine;

public class SteamManager : MonoBehaviour
{
    public SteamManager() { }
    public SteamManager(IntPtr pointer) : base(pointer) { }

    public static bool Initialized { get; set; }

    private void Update()
    {
        if (Initialized) Steamworks.SteamAPI.RunCallbacks();
    }

    public void OnApplicationQuit() => Initialized = false;
}
