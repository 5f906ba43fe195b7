// Stand-in for the game's KeyFragmentProjectile (Assembly-CSharp): a crusade key fragment orb, only
// the members the plug-in uses.
using System;
using UnityEngine;

public class KeyFragmentProjectile : MonoBehaviour
{
    public KeyFragmentProjectile() { }
    public KeyFragmentProjectile(IntPtr pointer) : base(pointer) { }

    // Spawning the orb is the game's; the stand-in spawns none.
    public static void FireProjectile(Vector3 originPosition, Entity targetEntity, int amount) { }

    public void Setup(Entity transformToFollow, int amount) { }
}
