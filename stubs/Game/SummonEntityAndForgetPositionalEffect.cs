// Stand-in for the game's SummonEntityAndForgetPositionalEffect (Assembly-CSharp): only the members the plug-in uses. A skill effect that summons one of its prefabs at a point and lets it go.
using System;
using UnityEngine;

public class SummonEntityAndForgetPositionalEffect : MonoBehaviour
{
    public SummonEntityAndForgetPositionalEffect() { }
    public SummonEntityAndForgetPositionalEffect(IntPtr pointer) : base(pointer) { }

    public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Entity> PossiblePrefabs;
}
