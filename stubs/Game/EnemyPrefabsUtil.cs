// Stand-in for the game's EnemyPrefabsUtil (Assembly-CSharp): the match's enemy prefab lists by
// power tier and the enemy spawn, only the members the plug-in uses. The lists hold what callers
// put there.
using System;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

public static class EnemyPrefabsUtil
{
    public static List<EnemyPrefabData> _prefabDatas = new List<EnemyPrefabData>();

    public static List<EnemyPrefabByPowerWithData> Tier1 = new List<EnemyPrefabByPowerWithData>();
    public static List<EnemyPrefabByPowerWithData> Tier2 = new List<EnemyPrefabByPowerWithData>();
    public static List<EnemyPrefabByPowerWithData> Tier3 = new List<EnemyPrefabByPowerWithData>();
    public static List<EnemyPrefabByPowerWithData> Tier4 = new List<EnemyPrefabByPowerWithData>();
    public static List<EnemyPrefabByPowerWithData> Tier5 = new List<EnemyPrefabByPowerWithData>();

    public static List<EnemyPrefabByPowerWithData> Tier1Elite = new List<EnemyPrefabByPowerWithData>();
    public static List<EnemyPrefabByPowerWithData> Tier2Elite = new List<EnemyPrefabByPowerWithData>();
    public static List<EnemyPrefabByPowerWithData> Tier3Elite = new List<EnemyPrefabByPowerWithData>();
    public static List<EnemyPrefabByPowerWithData> Tier4Elite = new List<EnemyPrefabByPowerWithData>();
    public static List<EnemyPrefabByPowerWithData> Tier5Elite = new List<EnemyPrefabByPowerWithData>();

    public static List<EnemyPrefabGroupByPowerWithData> Tier1EliteGroups = new List<EnemyPrefabGroupByPowerWithData>();
    public static List<EnemyPrefabGroupByPowerWithData> Tier2EliteGroups = new List<EnemyPrefabGroupByPowerWithData>();
    public static List<EnemyPrefabGroupByPowerWithData> Tier3EliteGroups = new List<EnemyPrefabGroupByPowerWithData>();
    public static List<EnemyPrefabGroupByPowerWithData> Tier4EliteGroups = new List<EnemyPrefabGroupByPowerWithData>();
    public static List<EnemyPrefabGroupByPowerWithData> Tier5EliteGroups = new List<EnemyPrefabGroupByPowerWithData>();

    public static void Setup(string mapId, bool isEndless) { }

    // Spawning is making a copy of the prefab at the position, set up.
    public static Entity SpawnEnemyEntity(EntityByEnemyPrefabData prefabData, float delay, bool isElite, Vector3 position)
    {
        var prefab = prefabData?.Prefab;
        var enemy = prefab == null ? null : UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
        enemy?.Setup();
        return enemy;
    }
}
