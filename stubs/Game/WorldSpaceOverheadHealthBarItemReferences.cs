// Stand-in for the game's WorldSpaceOverheadHealthBarItemReferences (Assembly-CSharp): one health bar
// over an entity, with its status and buff icons; only the members the plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

public class WorldSpaceOverheadHealthBarItemReferences : MonoBehaviour
{
    public WorldSpaceOverheadHealthBarItemReferences() { }
    public WorldSpaceOverheadHealthBarItemReferences(IntPtr pointer) : base(pointer) { }

    public HealthBarType Type;
    public Transform TransformToFollow;
    public Vector3 Offset;
    public SpriteRenderer SpriteRenderer;
    public float Alpha;
    public float TweenTime;
    public List<AbnormalStatusItemReferences> AbnormalStatusItems = new List<AbnormalStatusItemReferences>();
    public List<BuffStatusItemReferences> BuffStatusItems = new List<BuffStatusItemReferences>();
}
