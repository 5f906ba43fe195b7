using System;
using HarmonyLib;
using UnityEngine;

namespace SoulstoneCoop;

/// <summary>
/// Hooks GameplayUIManager.Setup (which receives the local player entity) only to
/// snapshot the entity reference and make sure our coop behaviour exists.
/// No per-frame logic lives here.
/// </summary>
[HarmonyPatch(typeof(GameplayUIManager), nameof(GameplayUIManager.Setup))]
public static class GameplayUIManagerSetupPatch
{
    /// <summary>
    /// Runs after Setup has finished with the entity it was given.
    /// </summary>
    [HarmonyPostfix]
    public static void Postfix(GameplayUIManager __instance, Entity playerEntity, Camera gameplayCamera)
    {
        // Returning here keeps any earlier LocalPlayerEntity instead of clearing it.
        if (playerEntity == null)
        {
            Plugin.StaticLog.LogInfo("[SoulstoneCoop] GameplayUIManager.Setup fired with null playerEntity");
            return;
        }
        GameState.LocalPlayerEntity = playerEntity;
        CoopBehaviour.EnsureCreated();

        GameObject go = playerEntity.gameObject;
        Vector3 localPos = go.transform.position;
        string playerPrefabRefName = playerEntity.PlayerPrefabReference != null ? playerEntity.PlayerPrefabReference.name : "<none>";
        string characterName = playerEntity._character != null ? playerEntity._character.gameObject.name : "<none>";

        // -1 marks a missing registry, distinct from an empty one.
        Plugin.StaticLog.LogInfo(
            $"[SoulstoneCoop] playerEntity found: name={playerEntity.EntityName} id={playerEntity.Id} " +
            $"gameObject={go.name} pos={localPos} isPlayer={playerEntity.IsPlayer()} " +
            $"character={characterName} playerPrefabRef={playerPrefabRefName} " +
            $"allEntities={EntityRegistry.AllEntities?.Count ?? -1} " +
            $"camera={gameplayCamera?.name}");
    }
}

/// <summary>
/// Makes sure the co-op behaviour exists as soon as the main menu awakens.
/// </summary>
[HarmonyPatch(typeof(MenuManager), nameof(MenuManager.Awake))]
public static class MenuManagerAwakePatch
{
    [HarmonyPostfix]
    public static void Postfix()
    {
        // An exception escaping this postfix would propagate out of MenuManager.Awake itself;
        // logging it lets the menu keep starting.
        try { CoopBehaviour.EnsureCreated(); }
        catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop] MenuManagerAwakePatch: {e}"); }
    }
}
