// Stand-in for the game's CollectableHealth (Assembly-CSharp): a health crystal that flies to the
// player collecting it, only the members the plug-in uses.
using System;
using UnityEngine;

public class CollectableHealth : CollectableObject
{
    public CollectableHealth() { }
    public CollectableHealth(IntPtr pointer) : base(pointer) { }

    public Entity _collectingEntity;

    // Healing is the game's; the stand-in heals nothing and keeps whom each call reached.
    public readonly System.Collections.Generic.List<Entity> ReachedBy = new();
    public void DoOnReachedTarget() { ReachedBy.Add(_collectingEntity); }
}
