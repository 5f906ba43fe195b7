// Stand-in for the game's MainUIManager (Assembly-CSharp): the interface that lives across scenes,
// holding the input manager and changing scenes; only the members the plug-in uses.
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

public class MainUIManager : MonoBehaviour
{
    public MainUIManager() { }
    public MainUIManager(IntPtr pointer) : base(pointer) { }

    public static MainUIManager Instance;

    public InputManager InputManager;

    private void Awake() { Instance = this; }

    public void ChangeScene(string sceneName, float delay, LoadingScreenManager.LoadingScreenMode loadingScreenMode = LoadingScreenManager.LoadingScreenMode.Basic)
    {
        SceneManager.LoadScene(sceneName);
    }
}
