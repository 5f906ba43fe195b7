// Stand-in for the game's GameManagerUtil (Assembly-CSharp): the static hub of a match, only the
// members the plug-in uses. Its state is what callers put there.
using System;
using Il2CppSystem.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class GameManagerUtil
{
    public static bool HasGameManager { get; set; }
    public static bool GameManagerLoadingScene { get; set; }
    public static bool CombatActive { get; set; }
    public static int CurrentEndlessLevel { get; set; }

    public static GameData GameData { get; set; }
    public static EndlessData BaseGameData { get; set; }
    public static EndlessData InitialEndlessData { get; set; }
    public static GameStats GameStats { get; set; }
    public static MatchStats MatchStats { get; set; }
    public static MatchPowerUpData PowerUpData { get; set; }
    public static AffixGameplayData AffixGameplayData { get; set; }
    public static GameplayUIManager GameplayUIManager { get; set; }
    public static PlayerCameraController PlayerCamera { get; set; }

    public static Entity PlayerEntity { get; set; }
    public static List<Entity> PlayerEntities { get; set; } = new List<Entity>();
    public static List<Entity> BossEntities { get; set; } = new List<Entity>();
    public static List<Entity> EliteEntities { get; set; } = new List<Entity>();

    public static void StartMatch(string mapId) { }

    public static void UnsetGameManager() => HasGameManager = false;

    public static void StopSpawning() { }

    public static void ResumeSpawning() { }

    public static void Surrender() { }

    public static void RegisterBossEntity(Entity entity)
    {
        if (entity != null && !BossEntities.Contains(entity)) BossEntities.Add(entity);
    }

    public static void DeregisterBossEntity(Entity entity) => BossEntities.Remove(entity);

    // Without a camera to look out of, the reference point itself is the answer.
    public static Vector3 GetRandomSpawnPointOutsideOfView(Vector3 referencePoint, float extraDistanceMultiplier) => referencePoint;

    // Loads the scene at once (the delay is not waited for here).
    public static void LoadNextScene(string mapId, float delay, bool resetRun) => SceneManager.LoadScene(mapId);

    public static void LoadNextStageAfterDelay() { }

    // Whether the game takes P1's entry into the portal: what the host set.
    public static bool PortalEntryAccepted { get; set; }

    public static bool ProcessOnPlayerEnterPortal() => PortalEntryAccepted;

    public static Il2CppSystem.Collections.IEnumerator OpenPortalAndObjective(float delay) => new Routine();

    public static void OnEnterHomePortal(GameObject idleParticles, GameObject closeParticles) { }

    public static void SetEndlessData(EndlessType endlessType)
    {
        InitialEndlessData = new EndlessData { EndlessType = endlessType, EndlessLevel = CurrentEndlessLevel };
    }

    public static CrusadeData SetCrusadeEndlessData(MatchPowerUpData powerUpData, Entity playerEntity)
    {
        var data = new CrusadeData { EndlessType = EndlessType.CrusadeEndless, EndlessLevel = CurrentEndlessLevel };
        InitialEndlessData = data;
        return data;
    }

    // Saving is the game's; the stand-in keeps what the last saves were given.
    public static void SaveSurvivorsMapProgressToPlayerProfile(float mapProgress) => SavedMapProgress = mapProgress;

    public static void SaveFinalGameStats(GameStats finalGameStats) => SavedBossesKilled = finalGameStats?.BossesKilled;

    public static float? SavedMapProgress { get; set; }
    public static int? SavedBossesKilled { get; set; }

    public static void SaveGameModeProgressData() { }

    // An empty coroutine: it ends on its first step.
    private sealed class Routine : Il2CppSystem.Object, Il2CppSystem.Collections.IEnumerator
    {
        public bool MoveNext() => false;
        public Il2CppSystem.Object Current => null;
        public void Reset() { }
    }
}
