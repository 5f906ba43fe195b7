// Stand-in for the game's BuffStatusComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class BuffStatusComponent : MonoBehaviour
{
    public BuffStatusComponent() { }
    public BuffStatusComponent(IntPtr pointer) : base(pointer) { }

    public void Recycle() { }

    /// <summary>A buff of this kind for a while; the stand-in counts them and keeps the last one.</summary>
    public void ApplyBuff(BuffStatusType type, float duration)
    {
        Applied++;
        LastType = type;
        LastDuration = duration;
    }

    public int Applied;
    public BuffStatusType LastType;
    public float LastDuration;
}
