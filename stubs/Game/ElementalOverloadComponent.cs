// Stand-in for the game's ElementalOverloadComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class ElementalOverloadComponent : MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.List<CollectableSecretObject> _activeOrbs;

    public ElementalOverloadComponent() { }
    public ElementalOverloadComponent(IntPtr pointer) : base(pointer) { }

    public void GenerateLoot(Entity entity, GameStatsHealthType healthType) { }
    public void DoSpawnOrb() { }
}
