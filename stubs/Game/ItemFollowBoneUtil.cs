// Stand-in for the game's ItemFollowBoneUtil (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class ItemFollowBoneUtil : MonoBehaviour
{
    public ItemFollowBoneUtil() { }
    public ItemFollowBoneUtil(IntPtr pointer) : base(pointer) { }
}
