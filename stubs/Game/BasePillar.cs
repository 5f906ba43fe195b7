// Stand-in for the game's BasePillar (Assembly-CSharp): the behaviour of a pillar entity, only the
// members the plug-in uses.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

public class BasePillar : MonoBehaviour
{
    public BasePillar() { }
    public BasePillar(IntPtr pointer) : base(pointer) { }

    public void Setup(Il2CppReferenceArray<Transform> spawnPoints, int tier, int amount) { }
}
