// Stand-in for the game's ElementalOverloadComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class ElementalOverloadComponent : MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.List<CollectableSecretObject> _activeOrbs;

    public ElementalOverloadComponent() { }
    public ElementalOverloadComponent(IntPtr pointer) : base(pointer) { }

    // The rolls that went ahead (the loot itself is the game's).
    public int LootGenerated;
    public void GenerateLoot(Entity entity, GameStatsHealthType healthType) { LootGenerated++; }

    // Spawning an orb is making a set-up copy of the orb prefab at the hero, kept in the active list.
    public CollectableSecretObject OrbPrefab;
    public void DoSpawnOrb()
    {
        if (OrbPrefab == null) return;
        var orb = UnityEngine.Object.Instantiate(OrbPrefab, transform.position, Quaternion.identity);
        orb.Setup();
        (_activeOrbs ??= new Il2CppSystem.Collections.Generic.List<CollectableSecretObject>()).Add(orb);
    }
}
