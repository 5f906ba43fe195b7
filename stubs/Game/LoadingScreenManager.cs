// Stand-in for the game's LoadingScreenManager (Assembly-CSharp): the loading screens raised and not
// yet closed; only the members the plug-in uses.
using System;
using UnityEngine;

public class LoadingScreenManager : MonoBehaviour
{
    public LoadingScreenManager() { }
    public LoadingScreenManager(IntPtr pointer) : base(pointer) { }

    public enum LoadingScreenMode
    {
        Basic,
    }

    // How many loading screens are up.
    public static int _loadingRequests;

    public static void Pop()
    {
        if (_loadingRequests > 0) _loadingRequests--;
    }
}
