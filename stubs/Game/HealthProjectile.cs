// Stand-in for the game's HealthProjectile (Assembly-CSharp): a healing orb, only the members the
// plug-in uses.
using System;
using UnityEngine;

public class HealthProjectile : MonoBehaviour
{
    public HealthProjectile() { }
    public HealthProjectile(IntPtr pointer) : base(pointer) { }

    // Spawning the orbs is the game's; the stand-in spawns none.
    public static void FireProjectile(Vector3 originPosition, Entity targetEntity, float healthAmount) { }

    public static void FireProjectileToAllEnemies(Vector3 originPosition, float healthAmount) { }
}
