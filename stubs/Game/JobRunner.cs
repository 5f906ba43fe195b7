// Stand-in for the game's JobRunner (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class JobRunner : MonoBehaviour
{
    // The runner of the scene: the last one that woke up.
    public static JobRunner Instance { get; set; }

    public JobRunner() { }
    public JobRunner(IntPtr pointer) : base(pointer) { }

    private void Awake() { Instance = this; }
}
