// Stand-in for the game's WorldSpaceSpriteRendererReferences (Assembly-CSharp): a floating sprite over
// a character; live ones are listed in Instances. Only the members the plug-in uses.
using System;
using UnityEngine;

public class WorldSpaceSpriteRendererReferences : MonoBehaviour
{
    public WorldSpaceSpriteRendererReferences() { }
    public WorldSpaceSpriteRendererReferences(IntPtr pointer) : base(pointer) { }

    public static ComponentList<WorldSpaceSpriteRendererReferences> Instances = new();

    public Transform TransformToFollow;
    public Vector3 TransformToFollowPosition;
    public Vector3 Offset;

    private void OnEnable() => Instances.Add(this);
    private void OnDisable() => Instances.Remove(this);
}
