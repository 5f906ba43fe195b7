/*
 * Harmony patches on the game's crusade classes hand lobby and map-selection events to CrusadeSync
 * and let it veto player actions. A prefix that returns CrusadeSync's bool makes Harmony skip the
 * original method when it returns false. The host-side hooks (LoadNextScene, panel open, options
 * and close) only notify CrusadeSync, inside try/catch, so an exception there is logged and the
 * game carries on. On the client, boss spawning is blocked outright without asking CrusadeSync. A
 * separate trace patch puts a logging postfix on most declared methods of the crusade types.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Entities;
using UnityEngine;
using UnityEngine.SceneManagement;
using fbm.MapSelection;
using fbm.MapSelection.Events;
using fbm.MapSelection.CrusadeScreens.Events;

namespace SoulstoneCoop.Lobby
{
    /// <summary>
    /// Crusade lobby. The host's map choice, its options and the scene it loads are handed to
    /// CrusadeSync; the choices a client makes on its own are checked there before they run.
    /// </summary>
    [HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.LoadNextScene))]
    public static class CrusadeLoadNextScenePatch
    {
        /// <summary>
        /// This runs before the scene load, so CrusadeSync gets the map id before the game acts on
        /// it. If it throws, the error is logged and the load still goes ahead.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(string mapId)
        {
            try { CrusadeSync.OnHostLoadNextScene(mapId); }
            catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop][crusade] LoadNextScene: {e}"); }
        }
    }

    [HarmonyPatch(typeof(CrusadeMapSelectionPanel), nameof(CrusadeMapSelectionPanel.Open))]
    public static class CrusadePanelOpenPatch
    {
        /// <summary>
        /// This is a postfix, so CrusadeSync is told only after Open has finished.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix()
        {
            try { CrusadeSync.OnHostPanelOpen(); }
            catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop][crusade] Panel open: {e}"); }
        }
    }

    /// <summary>Entering the unstable portal runs only when CrusadeSync allows a map choice to open.</summary>
    [HarmonyPatch(typeof(CrusadeLobbyGameManager), "OnPlayerEnterUnstablePortal")]
    public static class CrusadeUnstablePortalPatch
    {
        /// <summary>
        /// If AllowOpenChoice returns false, Harmony skips the original method and entering the
        /// portal does nothing.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix() => CrusadeSync.AllowOpenChoice();
    }

    /// <summary>Entering a crusade map portal runs only when CrusadeSync allows a map choice to open.</summary>
    [HarmonyPatch(typeof(CrusadeGameManager), "OnPlayerEnterPortal")]
    public static class CrusadeMapPortalPatch
    {
        [HarmonyPrefix]
        public static bool Prefix() => CrusadeSync.AllowOpenChoice();
    }

    /// <summary>Collecting titan blood is checked by CrusadeSync before it runs and reported after.</summary>
    [HarmonyPatch(typeof(CrusadeGameManager), "OnTitanBloodCollected")]
    public static class CrusadeBloodPatch
    {
        /// <summary>
        /// If the check throws, this returns true so the original still runs, and a failing check
        /// never stops the blood from being collected.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix(CrusadeGameManager __instance)
        {
            try { return CrusadeSync.AllowBlood(__instance); }
            catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop][crusade] Blood prefix: {e}"); return true; }
        }

        /// <summary>
        /// Harmony runs postfixes even when a prefix has skipped the original, so AfterBlood is
        /// called whether or not AllowBlood allowed the collection.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(CrusadeGameManager __instance)
        {
            try { CrusadeSync.AfterBlood(__instance); }
            catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop][crusade] Blood postfix: {e}"); }
        }
    }

    /// <summary>Clients spawn no crusade bosses themselves; only the host does.</summary>
    [HarmonyPatch(typeof(CrusadeGameManager), "SpawnMapBosses")]
    public static class CrusadeClientSpawnBossesPatch
    {
        [HarmonyPrefix]
        public static bool Prefix()
        {
            // The host and non-coop play fall through to the original method.
            if (!CoopRole.IsClientSide) return true;
            Plugin.StaticLog.LogInfo("[SoulstoneCoop][spawn] Client: blocked CrusadeGameManager.SpawnMapBosses().");
            return false;
        }
    }

    [HarmonyPatch(typeof(CrusadeGameManager), "SpawnCrusadeBoss")]
    public static class CrusadeClientSpawnBossPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(ref Entity __result)
        {
            if (!CoopRole.IsClientSide) return true;
            // Because the original is skipped, the caller receives this null instead of a spawned
            // boss.
            __result = null;
            Plugin.StaticLog.LogInfo("[SoulstoneCoop][spawn] Client: blocked CrusadeGameManager.SpawnCrusadeBoss().");
            return false;
        }
    }

    [HarmonyPatch(typeof(CrusadeLobbyGameManager), "OnPlayerEnterPrimordialPortal")]
    public static class CrusadePrimordialPortalPatch
    {
        /// <summary>
        /// When AllowPrimordial returns false, entering the primordial portal is skipped.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix() => CrusadeSync.AllowPrimordial();
    }

    [HarmonyPatch(typeof(CrusadeMapSelectionPanel), nameof(CrusadeMapSelectionPanel.FillOptions))]
    public static class CrusadePanelOptionsPatch
    {
        [HarmonyPostfix]
        public static void Postfix(CrusadeMapSelectionPanel __instance)
        {
            // This runs after FillOptions, so CrusadeSync sees the options the panel has just
            // filled in.
            try { CrusadeSync.OnHostOptions(__instance); }
            catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop][crusade] Options: {e}"); }
        }
    }

    [HarmonyPatch(typeof(CrusadeMapSelectionPanel), nameof(CrusadeMapSelectionPanel.Close))]
    public static class CrusadePanelClosePatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            try { CrusadeSync.OnHostPanelClosed(); }
            catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop][crusade] Panel close: {e}"); }
        }
    }

    [HarmonyPatch(typeof(CrusadeMapSelectionItem), nameof(CrusadeMapSelectionItem.OnPressed))]
    public static class CrusadeItemPressPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(CrusadeMapSelectionItem __instance)
        {
            // If the check throws, this returns true and the press goes through as normal.
            try { return CrusadeSync.AllowPress(__instance); }
            catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop][crusade] Press: {e}"); return true; }
        }
    }

    [HarmonyPatch(typeof(CrusadeMapSelectionPanel), nameof(CrusadeMapSelectionPanel.OnRerollPressed))]
    public static class CrusadeRerollPatch
    {
        /// <summary>
        /// When AllowReroll returns false, the reroll press does nothing.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix() => CrusadeSync.AllowReroll();
    }

    [HarmonyPatch(typeof(CrusadeGameManager), "OnPlayerGoblinCavePortal")]
    public static class CrusadeGoblinPortalPatch
    {
        /// <summary>
        /// When AllowGoblin returns false, entering the goblin cave portal is skipped.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix() => CrusadeSync.AllowGoblin();
    }

    /// <summary>Diagnostics: logs each crusade method call with its arguments, the scene and the match time.</summary>
    [HarmonyPatch]
    public static class CrusadeTracePatch
    {
        /// <summary>
        /// These method names are never traced, because most are per-frame updates or frequent
        /// lookups that would fill the log.
        /// </summary>
        private static readonly string[] Skip =
        {
            "UpdateAll", "OnUpdate", "Update", "PostAudioEvent", "GetCollidersIDs", "GetSpawnedBossName",
            "GetSpawnedBossEntity", "HasHomePortal", "OnEnable", "OnDisable"
        };

        /// <summary>
        /// Harmony calls this to get every method that should receive the trace postfix below.
        /// </summary>
        public static IEnumerable<MethodBase> TargetMethods()
        {
            var types = new[]
            {
                typeof(CrusadeGameManager), typeof(CrusadeLobbyGameManager), typeof(CrusadeMapSelectionPanel),
                typeof(CrusadeDoorObject), typeof(CrusadePlayerBarrier), typeof(MapSelectionCrusadeScreenPanel)
            };

            foreach (var t in types)
            {
                foreach (var m in AccessTools.GetDeclaredMethods(t))
                {
                    // Constructors, accessors and other special-name methods are skipped, as are
                    // abstract methods, which have no body, and methods with open generic
                    // parameters.
                    if (m.IsConstructor || m.IsSpecialName || m.IsAbstract || m.ContainsGenericParameters) continue;
                    if (Array.Exists(Skip, x => x == m.Name)) continue;
                    // Names starting with "<", such as lambda bodies, are skipped, as are names
                    // starting with "Native".
                    if (m.Name.StartsWith("Native") || m.Name.StartsWith("<")) continue;
                    yield return m;
                }
            }

            // SceneCommands is looked up by name in the game's assembly. If the type isn't found,
            // no scene methods are traced.
            var sceneType = typeof(CrusadeGameManager).Assembly.GetType("SceneCommands");
            if (sceneType != null)
                foreach (var m in AccessTools.GetDeclaredMethods(sceneType))
                    if (m.Name.StartsWith("Load") || m.Name.StartsWith("Unload"))
                        yield return m;

            foreach (var t in new[] { typeof(CollectableTitanBlood), typeof(CollectableSurvivorsBossPowerUp), typeof(CollectablePowerUpRequest) })
            {
                // DeclaredMethod returns null when the type doesn't declare the method itself, so
                // that type simply adds nothing.
                var m = AccessTools.DeclaredMethod(t, "DoOnReachedTarget");
                if (m != null) yield return m;
            }
        }

        [HarmonyPostfix]
        public static void Postfix(MethodBase __originalMethod, object[] __args)
        {
            try
            {
                // A null argument prints as "null". No arguments give "()", for example
                // "LoadScene()".
                var args = __args == null || __args.Length == 0
                    ? ""
                    : string.Join(", ", Array.ConvertAll(__args, a => a?.ToString() ?? "null"));
                // t prints as -1.0 when there are no game stats. Otherwise match time is shown to
                // one decimal, so 12.34 becomes 12.3.
                Plugin.StaticLog.LogInfo(
                    $"[SoulstoneCoop][crusade] trace {__originalMethod.DeclaringType?.Name}.{__originalMethod.Name}" +
                    $"({args}) scene={UnityEngine.SceneManagement.SceneManager.GetActiveScene().name} " +
                    $"t={(GameManagerUtil.GameStats != null ? GameManagerUtil.GameStats.MatchTime : -1f):0.0}");
            }
            catch { }
        }
    }
}
