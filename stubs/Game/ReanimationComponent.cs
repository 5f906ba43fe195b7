// Stand-in for the game's ReanimationComponent (Assembly-CSharp): only the members the plug-in uses. One of the heroes' unique-skill components.
using System;
using UnityEngine;

public class ReanimationComponent : MonoBehaviour
{
    public ReanimationComponent() { }
    public ReanimationComponent(IntPtr pointer) : base(pointer) { }

    public int _collectedBodyParts;
    public Il2CppSystem.Collections.Generic.List<CollectableSecretObject> _activeBodyParts = new();

    public void CollectBodyPart() { _collectedBodyParts++; }
    public void GenerateLoot(Entity killedEntity, GameStatsHealthType healthType) { }
}
