using HarmonyLib;

namespace SoulstoneCoop.Loot;

/// <summary>
/// Postfix on Questline.GrantRewards that hands the granted questline to QuestSync.
/// </summary>
[HarmonyPatch(typeof(Questline), nameof(Questline.GrantRewards))]
public static class QuestlineGrantRewardsPatch
{
    [HarmonyPostfix]
    public static void Postfix(Questline __instance)
    {
        // Exceptions are logged, not rethrown, so a sync failure never escapes into the game's
        // reward call.
        try { QuestSync.AfterHostGrant(__instance); }
        catch (System.Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop] QuestlineGrantRewardsPatch: {e}"); }
    }
}
