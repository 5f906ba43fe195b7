// Stand-in for the game's ItemProjectile (Assembly-CSharp): an item flying to its taker, only the
// members the plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

public class ItemProjectile : MonoBehaviour
{
    public ItemProjectile() { }
    public ItemProjectile(IntPtr pointer) : base(pointer) { }

    // Spawning the projectile is the game's; the stand-in spawns none.
    public static void FireProjectile(Vector3 originPosition, Entity targetEntity, ItemId itemId, int amount) { }

    public static void FireProjectileAtEntities(List<Entity> targetEntities, ItemId itemId, int amount) { }

    public void DoOnReachedTarget() { }
}
