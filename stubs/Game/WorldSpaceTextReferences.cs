// Stand-in for the game's WorldSpaceTextReferences (Assembly-CSharp): a text that floats over a point
// of the world, only the members the plug-in uses.
using System;
using UnityEngine;

public class WorldSpaceTextReferences : MonoBehaviour
{
    public WorldSpaceTextReferences() { }
    public WorldSpaceTextReferences(IntPtr pointer) : base(pointer) { }

    public static ComponentList<WorldSpaceTextReferences> Instances { get; set; } = new ComponentList<WorldSpaceTextReferences>();

    public Transform TransformToFollow;
    public Vector3 Offset;

    public Vector3 TransformToFollowPosition => TransformToFollow != null ? TransformToFollow.position : Vector3.zero;
}
