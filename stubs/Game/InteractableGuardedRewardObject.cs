// Stand-in for the game's InteractableGuardedRewardObject (Assembly-CSharp): a chest with guardians,
// only the members the plug-in uses.
using System;
using UnityEngine;

public class InteractableGuardedRewardObject : InteractableRewardObject
{
    public InteractableGuardedRewardObject() { }
    public InteractableGuardedRewardObject(IntPtr pointer) : base(pointer) { }

    public void Setup(int tier) { }

    // The guardians are spawned through the game's enemy spawn, as elites at the chest: the stand-in
    // spawns the ones the host gave it.
    public Il2CppSystem.Collections.Generic.List<EntityByEnemyPrefabData> Guardians = new();
    public void TrySpawnGuardians()
    {
        foreach (var g in Guardians.ToArray()) EnemyPrefabsUtil.SpawnEnemyEntity(g, 0f, true, transform.position);
    }
}
