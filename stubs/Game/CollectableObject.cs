// Stand-in for the game's CollectableObject (Assembly-CSharp): a pickup of the map, only the members
// the plug-in uses.
using System;
using UnityEngine;

public class CollectableObject : MonoBehaviour
{
    public CollectableObject() { }
    public CollectableObject(IntPtr pointer) : base(pointer) { }

    public bool HasBeenCollected;

    public void BaseSetup() { }

    public virtual void OnCollect(Entity entity) => HasBeenCollected = true;

    // A despawned pickup goes back to the pool inactive.
    public virtual void OnDespawn() => gameObject.SetActive(false);
}
