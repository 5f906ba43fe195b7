using HarmonyLib;

namespace SoulstoneCoop.Loot;

/// <summary>
/// Postfix on SoulstoneItem.OnCollect that hands the collected item to QuestSync.
/// </summary>
[HarmonyPatch(typeof(SoulstoneItem), nameof(SoulstoneItem.OnCollect))]
public static class QuestSoulstoneCollectedPatch
{
    [HarmonyPostfix]
    public static void Postfix(SoulstoneItem __instance)
    {
        // Runs after OnCollect; errors are logged, never rethrown, so a sync failure cannot break
        // pickup.
        try { QuestSync.AfterSoulstoneCollected(__instance); }
        catch (System.Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop] QuestSoulstoneCollectedPatch: {e}"); }
    }
}
