// Stand-in for the game's CrusadePlayerBarrier (Assembly-CSharp): the ring of walls around an event,
// only the members the plug-in uses. The barrier is up while its collider holder is active.
using System;
using UnityEngine;

public class CrusadePlayerBarrier : MonoBehaviour
{
    public CrusadePlayerBarrier() { }
    public CrusadePlayerBarrier(IntPtr pointer) : base(pointer) { }

    public GameObject _colliderHolder;

    public void OnEnable() { }

    public void EnableBarrier() { if (_colliderHolder != null) _colliderHolder.SetActive(true); }

    public void DissipateBarrier() { if (_colliderHolder != null) _colliderHolder.SetActive(false); }
}
