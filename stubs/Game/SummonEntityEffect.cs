// Stand-in for the game's SummonEntityEffect (Assembly-CSharp): only the members the plug-in uses. A skill effect that summons one of its prefabs.
using System;
using UnityEngine;

public class SummonEntityEffect : MonoBehaviour
{
    public SummonEntityEffect() { }
    public SummonEntityEffect(IntPtr pointer) : base(pointer) { }

    public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Entity> PossiblePrefabs;
}
