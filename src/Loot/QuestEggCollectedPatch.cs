using HarmonyLib;

namespace SoulstoneCoop.Loot;

/// <summary>
/// Postfix on CollectAndDeliverCollectablesOverProgressionQuestAction.OnCollectableCollected
/// that hands the quest action and the collected object to QuestSync.
/// </summary>
[HarmonyPatch(typeof(CollectAndDeliverCollectablesOverProgressionQuestAction), nameof(CollectAndDeliverCollectablesOverProgressionQuestAction.OnCollectableCollected))]
public static class QuestEggCollectedPatch
{
    /// <summary>
    /// Harmony binds collectedObject by name, so it must match the patched method's parameter name.
    /// </summary>
    [HarmonyPostfix]
    public static void Postfix(CollectAndDeliverCollectablesOverProgressionQuestAction __instance, CollectableObject collectedObject)
    {
        // Caught and logged so the game's collection handling still completes.
        try { QuestSync.AfterCollected(__instance, collectedObject); }
        catch (System.Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop] QuestEggCollectedPatch: {e}"); }
    }
}
