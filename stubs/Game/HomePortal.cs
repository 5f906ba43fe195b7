// Stand-in for the game's HomePortal (Assembly-CSharp): the portal that ends a match, only the
// members the plug-in uses.
using System;
using UnityEngine;

public class HomePortal : MonoBehaviour
{
    public HomePortal() { }
    public HomePortal(IntPtr pointer) : base(pointer) { }

    public float TimeToEnter;

    public void OnTriggerEnter(Collider other) { }
    public void OnTriggerStay(Collider other) { }
}
