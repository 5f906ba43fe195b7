// Stand-in for the game's AnimatorComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class AnimatorComponent : MonoBehaviour
{
    public AnimatorComponent() { }
    public AnimatorComponent(IntPtr pointer) : base(pointer) { }

    public Il2CppSystem.Collections.Generic.List<Animator> Animators = new();
    public void EnableAnimators() { foreach (var a in Animators) if (a != null) a.enabled = true; }
}
