// Stand-in for the game's EntityRegistry (Assembly-CSharp): only the members the plug-in uses. It keeps
// what callers register: the list of entities, and lookups by id, collider and rigidbody.
using System.Collections.Generic;
using UnityEngine;

public static class EntityRegistry
{
    public static Il2CppSystem.Collections.Generic.List<Entity> AllEntities = new();
    public static int EntitiesThatDoNotCountTowardsLimit;
    private static readonly Dictionary<int, Entity> _byId = new();
    private static readonly Dictionary<int, Entity> _byColliderId = new();

    public static void RegisterEntity(Entity entity)
    {
        if (entity == null || AllEntities.Contains(entity)) return;
        AllEntities.Add(entity);
        _byId[entity.Id] = entity;
    }

    public static void UnregisterEntity(Entity entity)
    {
        if (entity == null) return;
        AllEntities.Remove(entity);
        if (_byId.TryGetValue(entity.Id, out var e) && ReferenceEquals(e, entity)) _byId.Remove(entity.Id);
        foreach (var kv in new List<KeyValuePair<int, Entity>>(_byColliderId))
            if (ReferenceEquals(kv.Value, entity)) _byColliderId.Remove(kv.Key);
    }

    public static void RegisterEntityByColliderInstanceId(int colliderInstanceId, Entity entity) => _byColliderId[colliderInstanceId] = entity;

    public static bool TryGetEntity(int id, out Entity entity) => _byId.TryGetValue(id, out entity);

    /// <summary>The entity whose registered collider sits on the rigidbody's object.</summary>
    public static bool TryGetEntityByRigidbody(Rigidbody rigidbody, out Entity entity)
    {
        entity = null;
        if (rigidbody == null) return false;
        foreach (var c in rigidbody.GetComponents<Collider>())
            if (_byColliderId.TryGetValue(c.GetInstanceID(), out entity)) return true;
        return false;
    }

    public static int GetCurrentActiveEntitiesCount() => AllEntities.Count - EntitiesThatDoNotCountTowardsLimit;

    /// <summary>The entities the host puts here are the ones the game finds far from the players.</summary>
    public static List<Entity> FarFromPlayers = new();

    /// <summary>Recycles the entities far from the players, except those not recyclable by distance.</summary>
    public static void DefaultContinuousRecycler()
    {
        foreach (var e in FarFromPlayers.ToArray()) if (e != null && e.CanBeRecycledByDistance) e.Recycle();
        FarFromPlayers.Clear();
    }
}
