// Stand-in for the game's SummonEntityPositionalEffect (Assembly-CSharp): only the members the plug-in uses. A skill effect that summons one of its prefabs at a point.
using System;
using UnityEngine;

public class SummonEntityPositionalEffect : MonoBehaviour
{
    public SummonEntityPositionalEffect() { }
    public SummonEntityPositionalEffect(IntPtr pointer) : base(pointer) { }

    public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Entity> PossiblePrefabs;
}
