// Stand-in for the game's ChangeSpecialHealthEffect (Assembly-CSharp): only the members the plug-in uses. A skill effect that changes a special health.
using System;
using UnityEngine;

public class ChangeSpecialHealthEffect : MonoBehaviour
{
    public ChangeSpecialHealthEffect() { }
    public ChangeSpecialHealthEffect(IntPtr pointer) : base(pointer) { }

    public SpecialHealth HealthChange;
}
