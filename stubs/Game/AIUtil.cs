// Stand-in for the game's AIUtil (Assembly-CSharp): the target searches of the AI, over the entities in
// EntityRegistry.
using UnityEngine;

public static class AIUtil
{
    public static void GetAllEntitiesInSpecificTeam(Team team, Il2CppSystem.Collections.Generic.List<Entity> listToFill)
    {
        foreach (var e in EntityRegistry.AllEntities)
            if (e != null && !e.IgnoredByEntitySearchQueries && e._team != null && (e._team.Team & team) != 0) listToFill.Add(e);
    }

    /// <summary>The nearest entity of the team, within maxDistance.</summary>
    public static bool TryGetEntityByDistanceCondition(Vector3 requesterPosition, Team team, float maxDistance, out Entity resultEntity)
    {
        resultEntity = null;
        float best = maxDistance * maxDistance;
        foreach (var e in EntityRegistry.AllEntities)
        {
            if (e == null || e.IgnoredByEntitySearchQueries || e._team == null || (e._team.Team & team) == 0) continue;
            float d = (e.transform.position - requesterPosition).sqrMagnitude;
            if (d <= best) { best = d; resultEntity = e; }
        }
        return resultEntity != null;
    }
}
