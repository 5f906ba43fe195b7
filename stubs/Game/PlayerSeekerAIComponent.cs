// Stand-in for the game's PlayerSeekerAIComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class PlayerSeekerAIComponent : MonoBehaviour
{
    public PlayerSeekerAIComponent() { }
    public PlayerSeekerAIComponent(IntPtr pointer) : base(pointer) { }

    public Transform _transform;
    public Entity _entityToFollow;
    public float _entityToFollowRadius;
    public bool _hasEntityToFollow;
    public Transform _transformToFollow;
    public bool _hasTransformToFollow;

    public void DoOnUpdate() { }
}
