// Stand-in for the game's EntityAreaTrigger (Assembly-CSharp): only the members the plug-in uses. A trigger that lists the entities inside its area.
using System;
using UnityEngine;

public class EntityAreaTrigger : MonoBehaviour
{
    public EntityAreaTrigger() { }
    public EntityAreaTrigger(IntPtr pointer) : base(pointer) { }

    public Il2CppSystem.Collections.Generic.List<Entity> AffectedEntities = new();
}
