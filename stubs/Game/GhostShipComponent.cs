// Stand-in for the game's GhostShipComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class GhostShipComponent : MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.List<CollectableSecretObject> _inGameDrops;

    public GhostShipComponent() { }
    public GhostShipComponent(IntPtr pointer) : base(pointer) { }

    public void GenerateLoot(Entity entity, GameStatsHealthType healthType) { }
}
