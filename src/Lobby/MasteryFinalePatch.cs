using HarmonyLib;

namespace SoulstoneCoop.Lobby;

/// <summary>
/// Keeps <c>MasteryGameManager.ActivateSpecialBossRoutine</c> off the client side. After the call,
/// <c>MasterySync.AfterFinale</c> is notified.
/// </summary>
[HarmonyPatch(typeof(MasteryGameManager), nameof(MasteryGameManager.ActivateSpecialBossRoutine))]
public static class MasteryFinalePatch
{
    /// <summary>
    /// Skips the original body on the client side. If the role check throws, the original runs.
    /// </summary>
    [HarmonyPrefix]
    public static bool Prefix() { try { return !CoopRole.IsClientSide; } catch { return true; } }

    /// <summary>
    /// Harmony runs postfixes even when the prefix skipped the original, so guests are notified
    /// too.
    /// </summary>
    [HarmonyPostfix]
    public static void Postfix()
    {
        try { MasterySync.AfterFinale(); }
        catch (System.Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop] MasteryFinalePatch: {e.Message}"); }
    }
}

/// <summary>
/// Swallows exceptions thrown by <c>MasteryGameManager.UpdateAll</c> on the client side, so the frame
/// keeps going. Only the first three are logged. On the host the exception passes through unchanged.
/// </summary>
[HarmonyPatch(typeof(MasteryGameManager), nameof(MasteryGameManager.UpdateAll))]
public static class MasteryUpdateGuardPatch
{
    /// <summary>
    /// Static and never reset here, so the three-log limit covers the whole process, not each
    /// manager.
    /// </summary>
    private static int _swallowed;

    [HarmonyFinalizer]
    public static System.Exception? Finalizer(System.Exception? __exception)
    {
        if (__exception == null || !CoopRole.IsClientSide) return __exception;
        // Post-increment compares the count before this exception, so only the first three (0, 1,
        // 2) are logged, but every swallowed exception still counts.
        if (_swallowed++ < 3)
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][mastery] MasteryGameManager.UpdateAll threw on the client (kept the frame going): {__exception.Message}");
        // Returning null from a Harmony finalizer suppresses the exception, so the rest of the
        // frame keeps going.
        return null;
    }
}

/// <summary>
/// Hands each finished <c>MasteryGameManager.AdvanceCycle</c> to <c>MasterySync.AfterAdvanceCycle</c>.
/// </summary>
[HarmonyPatch(typeof(MasteryGameManager), nameof(MasteryGameManager.AdvanceCycle))]
public static class MasteryAdvanceCyclePatch
{
    [HarmonyPostfix]
    public static void Postfix(MasteryGameManager __instance)
    {
        try { MasterySync.AfterAdvanceCycle(__instance); }
        catch (System.Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop] MasteryAdvanceCyclePatch: {e.Message}"); }
    }
}

/// <summary>
/// Logs one info line after each of the listed cycle methods runs. The line holds the method name,
/// the current mastery cycle, the lord kill count and the match time. Names that do not resolve on
/// <c>MasteryGameManager</c> are skipped.
/// </summary>
[HarmonyPatch]
public static class MasteryTracePatch
{
    /// <summary>
    /// ActivateSpecialBossRoutine is still traced on guests, where its body is skipped.
    /// </summary>
    private static readonly string[] Names =
    {
        "AdvanceCycle", "GoToNextCycleRoutine", "CastMasterySkillAndResetPlayer", "ResetPlayer",
        "OnPlayerEnterPortal", "SpawnBoss", "SpawnMainBoss", "CreateLordsObjectivesAfterTrigger",
        "SpawnMasteryPillar", "ActivateSpecialBossRoutine", "ResumeSpawningRoutine", "SaveCycleData",
    };

    public static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        foreach (var name in Names)
        {
            var m = HarmonyLib.AccessTools.Method(typeof(MasteryGameManager), name);
            // Names that do not resolve come back null; yielding them would make Harmony fail to
            // patch.
            if (m != null) yield return m;
        }
    }

    [HarmonyPostfix]
    public static void Postfix(System.Reflection.MethodBase __originalMethod, MasteryGameManager __instance)
    {
        try
        {
            // MatchTime shows -1.0 when GameStats is null.
            Plugin.StaticLog.LogInfo(
                $"[SoulstoneCoop][mastery] trace {__originalMethod.Name} cycle={__instance.CurrentMasteryCycle} "
                + $"lords={__instance._lordsKilled} t={GameManagerUtil.GameStats?.MatchTime ?? -1f:0.0}");
        }
        catch { /* never let tracing throw into the game's coroutines */ }
    }
}
