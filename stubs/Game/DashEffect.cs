// Stand-in for the game's DashEffect (Assembly-CSharp): only the members the plug-in uses. The after-images a hero leaves when dashing.
using System;
using UnityEngine;

public class DashEffect : MonoBehaviour
{
    public DashEffect() { }
    public DashEffect(IntPtr pointer) : base(pointer) { }

    public GameObject DashEffectPrefab;
    public float TimeBetweenImages;
    public float FadeSpeed;
    public int PoolSize;
    public string ColorProperty = "";
    public string FadeProperty = "";
}
