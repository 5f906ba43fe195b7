// Stand-in for the game's MinorSoulstoneProjectile (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class MinorSoulstoneProjectile : MonoBehaviour
{
    public MinorSoulstoneProjectile() { }
    public MinorSoulstoneProjectile(IntPtr pointer) : base(pointer) { }

    // Spawning the projectile is the game's; the stand-in spawns none and only counts the calls.
    public static int Fired;
    public static void FireProjectile(Vector3 originPosition, Entity targetEntity, float currencyAmount) { Fired++; }
}
